/*
 * Reports laser shutdown power states from the changer's configured elements. Only elements that
 * implement IMTBRTLaserPowerState count; null elements and elements of other types are skipped.
 * The default shutdown state is On whenever some element is On. Otherwise it is the first
 * power-state element's state, and with no such element it is Undefined. The valid-states list
 * returns every power-state element's state in element order, or null when there are none.
 */
using log4net;
using System.Reflection;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlLaserPowerSwitchNLO : MTBRTCtrlLaserInternalChangerNLO, IMTBRTLaserPowerSwitch
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MTBRTCtrlLaserPowerSwitchNLO(MTBCtrlDevice device) : base(device)
        {
        }


        public MTBRTLaserPowerStates GetDefaultPowerStateForShutdown()
        {
            // First pass: any element whose state is On makes On the default, whatever its index.
            for (int i = 0; i < GetElementCount(); i++)
            {
                IMTBChangerElement changerElement = GetElement(i);
                if (changerElement != null)
                {
                    if (changerElement is IMTBRTLaserPowerState)
                    {
                        if ((changerElement as IMTBRTLaserPowerState).State == MTBRTLaserPowerStates.On)
                        {
                            return MTBRTLaserPowerStates.On;
                        }
                    }
                }
            }

            log.WarnFormat("No On element for laser power state changer, check configuration.");

            // Fallback pass: the first power-state element in index order supplies the default.
            // For example, elements Off then Standby give Off.
            for (int i = 0; i < GetElementCount(); i++)
            {
                IMTBChangerElement changerElement = GetElement(i);
                if (changerElement != null)
                {
                    if (changerElement is IMTBRTLaserPowerState)
                    {
                        return (changerElement as IMTBRTLaserPowerState).State;
                    }
                }
            }

            log.WarnFormat("No elements for laser power state changer, check configuration.");

            // Reached only when no element has a power state; the caller receives Undefined.
            return MTBRTLaserPowerStates.Undefined;
        }

        public ZENLELIO.MTB.Api.MTBRTLaserPowerStates[] GetValidPowerStatesForShutdown()
        {
            List<ZENLELIO.MTB.Api.MTBRTLaserPowerStates> powerStates = new List<MTBRTLaserPowerStates>();

            // Keeps element order and duplicates; two elements that are both Off contribute Off
            // twice.
            for (int i = 0; i < GetElementCount(); i++)
            {
                IMTBChangerElement changerElement = GetElement(i);
                if (changerElement != null)
                {
                    if (changerElement is IMTBRTLaserPowerState)
                    {
                        var powerState = changerElement as IMTBRTLaserPowerState;
                        powerStates.Add(powerState.State);
                    }
                }
            }

            if (powerStates.Count == 0)
            {
                log.WarnFormat("No elements for laser power state changer, check configuration.");
                // Callers get null rather than an empty array and must check for it.
                return null;
            }
            else
            {
                // Copies the collected states into an array of the same length and order.
                ZENLELIO.MTB.Api.MTBRTLaserPowerStates[] validPowerStates = new MTBRTLaserPowerStates[powerStates.Count];
                for (int i = 0; i < powerStates.Count; i++)
                {
                    validPowerStates[i] = powerStates[i];
                }

                return validPowerStates;
            }

        }
    }
}
