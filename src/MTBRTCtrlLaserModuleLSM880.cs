using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB;

namespace ZENLELIO.MTB.MicControl
{
	///<summary>
	/// Base class for the laser module control. Derive from this class if the microscope
	/// has a laser scanning unit that is cotrolled via CAN2.9 protocol.
	/// </summary>
	public abstract class MTBRTCtrlLaserModuleLSM880 : MTBRTCtrlLaserModuleLSM
	{
        /// <summary>
        /// The Logger for this class.
        /// </summary>        
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private bool m_IsFinishInitializationCalled;
        private bool m_LastFinishInitializationResult;

		///<summary>
		/// Constructor.
		///</summary>
		protected MTBRTCtrlLaserModuleLSM880(MTBCtrlDevice device)
			: base(device)
		{
		}

        /// <summary>
        /// Starts from a clone of startSetting, so the caller's start setting is never changed.
        /// Only lines already present in startSetting are merged, and keys the request knows but
        /// startSetting lacks are ignored. A laser setting request only touches OnOff and the
        /// shutter state of that laser. Any other object type returns the unchanged clone, and the
        /// result is always true.
        /// </summary>
        protected override bool ValidateAndMergeSetting( MTBRTLaserModuleSetting startSetting, object laserModuleSetting, out MTBRTLaserModuleSetting mergedSetting )
        {
            mergedSetting = (MTBRTLaserModuleSetting) startSetting.Clone();
            if( laserModuleSetting is IMTBRTLaserModuleSetting )
            {
                IMTBRTLaserModuleSetting moduleSetting = laserModuleSetting as IMTBRTLaserModuleSetting;
                for( int i = 0; i < startSetting.LineSettings.Count; i++ )
                {
                    String lineKey = startSetting.LineSettings.ElementAt( i ).Key;
                    double intensity;
                    if( moduleSetting.GetLineIntensity( lineKey, out intensity ) )
                        mergedSetting.LineSettings[lineKey].Intensity = intensity;
                    MTBOnOff lineOnOff;
                    if( moduleSetting.GetLineOnOff( lineKey, out lineOnOff ) )
                    {
                        mergedSetting.LineSettings[lineKey].OnOff = lineOnOff;
                        // Switching a line on also switches on the laser that carries its beam,
                        // because the line gives no light otherwise. Switching a line off leaves
                        // its laser as it is.
                        if( lineOnOff == MTBOnOff.On )
                        {
                            // We need also to switch on the laser
                            MTBRTCtrlLaserLine line = m_CtrlLaserLines[lineKey];
                            if( line != null )
                            {
                                bool lineFound = false;
                                // Stops at the first laser whose beams contain line.BeamID, so at
                                // most one laser is switched on for each line.
                                foreach( IMTBRTLaser laser in Lasers )
                                {
                                    foreach( IMTBRTLaserBeam beam in laser.LaserBeams )
                                    {
                                        if( beam.ID == line.BeamID )
                                        {
                                            mergedSetting.LaserSettings[laser.ID].OnOff = MTBOnOff.On;
                                            lineFound = true;
                                            break;
                                        }
                                    }
                                    if( lineFound )
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            else if( laserModuleSetting is MTBRTLaserSetting )
            {
                MTBRTLaserSetting laserSetting = laserModuleSetting as MTBRTLaserSetting;
                MTBRTLaserSetting setting = mergedSetting.LaserSettings[laserSetting.ID];
                if( setting != null )
                {
                    if( laserSetting.HasOnOff )
                        setting.OnOff = laserSetting.OnOff;
                    if( laserSetting.HasShutter )
                        setting.Shutter.IsOpen = laserSetting.Shutter.IsOpen;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies a merged setting in a fixed order: the main shutter closes first, then laser
        /// shutters close, lasers switch on or off, laser shutters open, and the main shutter opens
        /// last. Light is therefore only let through after every laser is in its target state. Any
        /// exception is logged and reported as false, and steps already sent are not rolled back.
        /// </summary>
        protected override bool ExecuteSetting( MTBRTLaserModuleSetting targetSetting )
        {
            try
            {
                // Switch off components
                if( targetSetting.HasMainShutter && !targetSetting.MainShutter.IsOpen && !m_MainShutter.IsClosed )
                    m_MainShutter.Close( MTBCmdSetModes.Default );
                for( int i = 0; i < targetSetting.LaserSettings.Count; i++ )
                {
                    MTBRTLaserSetting setting = targetSetting.LaserSettings.ElementAt( i ).Value;
                    MTBRTCtrlLaser laser = (MTBRTCtrlLaser) m_Device.GetComponent( setting.ID );
                    if( setting.HasShutter && !setting.ShutterIsOpen && !laser.LaserShutter.IsClosed )
                        laser.LaserShutter.Close( MTBCmdSetModes.Default );
                }
                for( int i = 0; i < targetSetting.LaserSettings.Count; i++ )
                {
                    MTBRTLaserSetting setting = targetSetting.LaserSettings.ElementAt( i ).Value;
                    MTBRTCtrlLaser laser = (MTBRTCtrlLaser) m_Device.GetComponent( setting.ID );
                    if( setting.HasOnOff && setting.OnOff != laser.GetOnOff() )
                        laser.InternalSetOnOff( setting.OnOff );
                }
                for( int i = 0; i < targetSetting.LaserSettings.Count; i++ )
                {
                    MTBRTLaserSetting setting = targetSetting.LaserSettings.ElementAt( i ).Value;
                    MTBRTCtrlLaser laser = (MTBRTCtrlLaser) m_Device.GetComponent( setting.ID );
                    if( setting.HasShutter && setting.ShutterIsOpen && !laser.LaserShutter.IsOpen )
                        laser.LaserShutter.Open( MTBCmdSetModes.Default );
                }
                if( targetSetting.HasMainShutter && targetSetting.MainShutter.IsOpen && !m_MainShutter.IsOpen )
                    m_MainShutter.Open( MTBCmdSetModes.Default );

                // Only lines present in both the current and the target setting are updated.
                // m_CurrentSetting is written before the hardware calls, so if a call throws, the
                // stored state may already differ from the device.
                foreach( KeyValuePair<String, MTBRTCtrlLaserLine> kvp in m_CtrlLaserLines )
                {
                    if( m_CurrentSetting.LineSettings.IndexOfKey( kvp.Key ) != -1 )
                    {
                        if( targetSetting.LineSettings.IndexOfKey( kvp.Key ) != -1 )
                        {
                            m_CurrentSetting.LineSettings[kvp.Key].OnOff = targetSetting.LineSettings[kvp.Key].OnOff;
                            m_CurrentSetting.LineSettings[kvp.Key].Intensity = targetSetting.LineSettings[kvp.Key].Intensity;
                            // Yes, this looks like a hack but is the easiest way, is quick
                            // and works also in the case when the physical line and the AOTF channel are decoupled
                            MTBRTCtrlLaserLine ctrlLaserLine = (MTBRTCtrlLaserLine) m_Device.GetComponent( kvp.Key );
                            // Values are read back from m_CurrentSetting after copying, so the
                            // line parameters and the AOTF channel always get the same pair.
                            double iVal = m_CurrentSetting.LineSettings[kvp.Key].Intensity;
                            MTBOnOff onOff = m_CurrentSetting.LineSettings[kvp.Key].OnOff;
                            ctrlLaserLine.UpdateLaserLineParameters( onOff, iVal );
                            ctrlLaserLine.AOTFLaserLine.AOTFChannel.SetOnOff( onOff );
                            ctrlLaserLine.AOTFLaserLine.AOTFChannel.SetIntensity( iVal );
                        }
                    }
                }
                return true;
            }
            catch( Exception e )
            {
                log.Error( "MTBRTCtrlLaserModuleLSM880, Exception while executing setting, error message = " + e.Message, e );
                return false;
            }
        }

        /// <summary>
        /// Reports false when the first AOTF is off, at zero intensity, or has no channel switched
        /// on. Only AOTFs[0] is looked at, and its channel count must not exceed the number of
        /// ChannelSettings.
        /// </summary>
        protected override bool WaitSettingSettled( MTBRTLaserModuleSetting targetSetting )
        {
            MTBRTAOTFSetting aotfSetting = targetSetting.AOTFSettings[0];
            if( aotfSetting.OnOff == MTBOnOff.Off || aotfSetting.Intensity == 0 )
                return false;
            bool allLinesOff = true;
            // Stops at the first channel that is on, because a single lit channel is enough to
            // report true.
            for( int chn = 0; chn < AOTFs[0].Channels.Count; chn++ )
            {
                if( aotfSetting.ChannelSettings[chn].OnOff == MTBOnOff.On )
                {
                    allLinesOff = false;
                    break;
                }
            }
            if( allLinesOff )
                return false;

            return true;
        }

        protected override void ResyncLineSettings( MTBRTLaserModuleSetting laserModuleSetting )
        {
            // not supported/necessary
        }

        #region IMTBRTLaserModule2 Members (Common code for all LSMs)

        /// <summary>
        /// Checks if the specified setting can be applied completely. Is called when the wants to apply a new MTBRTLaserModuleSetting.
        /// </summary>
        /// <param name="laserModuleSetting">setting to validate</param>
        /// <returns>always MTBRTValidationResult.Match</returns>
        public override MTBRTValidationResult Validate( IMTBRTLaserModuleSetting laserModuleSetting )
        {
            return MTBRTValidationResult.Match;
        }

        /// <summary>
        /// Checks if the setting can be applied completely. Is used when the a file should be loaded and executed.
        /// </summary>
        /// <param name="laserModuleSettings">array of setting to validate</param>
        /// <returns>always MTBRTValidationResult.Match</returns>
        public override MTBRTValidationResult Validate( IMTBRTLaserModuleSetting[] laserModuleSettings )
        {
            return MTBRTValidationResult.Match;
        }

        /// <summary>
        /// Get the setting that would result after applying a setting.
        /// </summary>
        /// <param name="laserModuleSetting">setting to be applied</param>
        /// <param name="resultingSetting">setting that would result</param>
        /// <returns>MTBRTValidationResult.Match</returns>
        public override MTBRTValidationResult GetResultingSetting( IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting )
        {
            // The requested setting is returned as it is, without merging it with the current
            // state.
            resultingSetting = laserModuleSetting.Clone();
            return MTBRTValidationResult.Match;
        }

        /// <summary>
        /// Get the setting that would result after applying a setting.
        /// </summary>
        /// <param name="startSetting">setting where we start from</param>
        /// <param name="laserModuleSetting">setting to be applied</param>
        /// <param name="resultingSetting">setting that would result</param>
        /// <returns>MTBRTValidationResult.Match</returns>
        public override MTBRTValidationResult GetResultingSetting( IMTBRTLaserModuleSetting startSetting, IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting )
        {
            // Returns the start setting unchanged, and laserModuleSetting is not applied.
            resultingSetting = startSetting.Clone();
            return MTBRTValidationResult.Match;
        }

        /// <summary>
        /// Get information about how to realize a setting in realtime on the microscope.
        /// </summary>
        /// <param name="laserModuleSettings">setting to be applied</param>
        /// <param name="startSetting">setting where we start from</param>
        /// <param name="realtimeSettings">array of settings that can be used for realtime updating</param>
        /// <returns>MTBRTValidationResult.Match</returns>
        public override MTBRTValidationResult GetRealtimeSettings( IMTBRTLaserModuleSetting[] laserModuleSettings, out object startSetting, out string[] realtimeSettings )
        {
            // Fallback implementation 
            startSetting = laserModuleSettings[0].Clone();
            // No realtime settings are offered, only the first setting as the start setting.
            realtimeSettings = new String[0];
            return MTBRTValidationResult.Match;
        }

        /// <summary>
        /// The caller's list is returned as the realtime list itself, not a copy, and its first
        /// entry is the start setting. An empty list throws.
        /// </summary>
        public override MTBRTValidationResult GetRealtimeSettings( IList laserModuleSettingsList, out Object startSetting, out IList realtimeSettingsList )
        {
            realtimeSettingsList = laserModuleSettingsList;
            startSetting = realtimeSettingsList[0];
            return MTBRTValidationResult.Match;
        }

        /// <summary>
        /// Will start a interactive of settings. Since the microscope does not know how to interpret the settings in the array 
        /// it is the callers responsibility to pass  realtime settings. Call GetRealTimeSetting
        /// to get suitable realtime settings, For each setting of the interactive sequence, a separate QueueCommand is used.
        /// </summary>
        /// <param name="laserModuleSettings">setting to be applied, must be correct concrete object</param>
        /// <returns>false if a setting could not be queued</returns>
        protected override bool StartInteractiveSequenceCmd( IMTBRTLaserModuleSetting[] laserModuleSettings )
        {

            // Queues the settings in array order and stops at the first one that cannot be queued.
            // Settings queued before it stay queued.
            foreach( IMTBRTLaserModuleSetting setting in laserModuleSettings )
                if( !QueueCommand( setting, MTBCmdSetModes.QueueInteractive, -1 ) )
                    return false;
            return true;
        }

        /// <summary>
        /// Turns off reporting, so only commands without answers are sent to the hardware afterwards.
        /// Thread terminations etc. is done here.
        /// </summary>
        public override void Uninitialize()
        {
            // First we must end the execution of the SettingExecutorThread 
            // because otherwise the thread could initiate a new communication 
            // to the controller, although that is not allowed anymore. 
            StopExecuterThread();

            // Cleanup laser onoff switches
            if( LaserOnOffSwitches != null )
            {
                // Argon remote switches get ShutDown, and all other switches are simply set to
                // Off.
                for( int i = 0; i < LaserOnOffSwitches.Count; i++ )
                {
                    MTBRTCtrlOnOffSwitch onOffSwitch = LaserOnOffSwitches[i];
                    if( onOffSwitch is MTBRTCtrlLaserArgonRemoteOnOffSwitch )
                        (onOffSwitch as MTBRTCtrlLaserArgonRemoteOnOffSwitch).ShutDown();
                    else
                        onOffSwitch.SetOnOff( MTBOnOff.Off );
                }
            }

            // Cleanup AOTFs
            if( ( AOTFs != null ) && ( AOTFs[0] != null ) )
            {
                // Intensity is set to zero before each channel is switched off.
                for( int i = 0; i < AOTFs[0].Channels.Count; i++ )
                {
                    AOTFs[0].Channels[i].SetIntensity( 0 );
                    AOTFs[0].Channels[i].SetOnOff( MTBOnOff.Off );
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order: access rights, then active state, then locks, then
        /// realtime mode. So an inaccessible line throws AccessDenied even when it is also locked.
        /// An empty or null clientID fails on any lock. A given clientID fails only on a lock held
        /// by another client.
        /// </summary>
        public override bool SetLineOnOff( MTBRTCtrlLaserLine line, string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout )
        {
            // Check access rights
            if( ( ( line.Accessibility & MTBAccessibility.Operational ) == 0 ) ||
                ( ( Accessibility & MTBAccessibility.Operational ) == 0 ) )
                throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ),
                                        MTBExceptionCode.AccessDenied );
            // Are we allowed to use this line/AOTF channel?
            if( !line.IsActive )
                throw new MTBException( MTBResource.Instance.GetResString( "errNotActive" ),
                                        MTBExceptionCode.NotActive );
            // Are we allowed to control this?
            if( string.IsNullOrEmpty( clientID ) )
            {
                if( line.IsLocked || IsLocked )
                    throw new MTBException( MTBResource.Instance.GetResString( "errLocked" ),
                                            MTBExceptionCode.Locked );
            }
            else
                if( line.IsLockedForOtherClient( clientID ) || IsLockedForOtherClient( clientID ) )
                    throw new MTBException( MTBResource.Instance.GetResString( "errWrongLockingID" ),
                                            MTBExceptionCode.WrongLockingID );

            // Do not send any commands if we are in interactive mode.
            if( m_InRealtimeMode )
                return false;

            if( MTBRTCtrlLaserModule.TraceSwitch.TraceVerbose )
                log.Debug( "SetLineOnOff(" + line.ID + ") OnOff = " + onOff );

            // Switch on the onoffswitch if it is present 
            if( onOff == MTBOnOff.On && line.AOTFLaserLine.AOTF.OnOffSwitch != null )
                line.AOTFLaserLine.AOTF.OnOffSwitch.SetOnOff( onOff );
            
            // The AOTF's shared on/off switch, when present, is only switched on here, so the other
            // lines behind the same AOTF keep their light; it goes off when the module shuts down.
            return line.AOTFLaserLine.AOTFChannel.SetOnOff( onOff );
        }

        public override bool SetLinePosition( MTBRTCtrlLaserLine line, string clientID, double position, string unit, MTBCmdSetModes mode, int timeout )
        {
            // Check access rights
            if( ( ( line.Accessibility & MTBAccessibility.Operational ) == 0 ) ||
                ( ( Accessibility & MTBAccessibility.Operational ) == 0 ) )
                throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ),
                                        MTBExceptionCode.AccessDenied );
            // Are we allowed to use this line/AOTF channel?
            if( !line.IsActive )
                throw new MTBException( MTBResource.Instance.GetResString( "errNotActive" ),
                                        MTBExceptionCode.NotActive );
            // Are we allowed to control this?
            if( string.IsNullOrEmpty( clientID ) )
            {
                if( line.IsLocked || IsLocked )
                    throw new MTBException( MTBResource.Instance.GetResString( "errLocked" ),
                                            MTBExceptionCode.Locked );
            }
            else
                if( line.IsLockedForOtherClient( clientID ) || IsLockedForOtherClient( clientID ) )
                    throw new MTBException( MTBResource.Instance.GetResString( "errWrongLockingID" ),
                                            MTBExceptionCode.WrongLockingID );

            // Do not send any commands if we are in interactive mode.
            if( m_InRealtimeMode )
                return false;
            // The position is first converted into a raw AD value through the line, then scaled
            // into the value the AOTF channel takes.
            int adValue = line.GetPositionADValue( position, unit, mode );
            double iVal = line.IntensityScale.GetScaledValue( adValue );

            if( MTBRTCtrlLaserModule.TraceSwitch.TraceVerbose )
                log.Debug( "SetLinePosition(" + line.ID + ") Intensity = " + iVal );

            // Set the attenuator to maximum in case there is one
            if( line.AOTFLaserLine.AOTF.Attenuator != null )
                line.AOTFLaserLine.AOTF.Attenuator.SetIntensity( 100 );
            
            return line.AOTFLaserLine.AOTFChannel.SetIntensity( iVal );
        }

        /// <summary>
        /// Returns false without throwing when the laser has no on/off switch. This check comes
        /// before the lock check, so a locked laser without a switch still returns false.
        /// </summary>
        public override bool SetLaserOnOff( MTBRTCtrlLaser laser, string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout )
        {
            // Check access rights
            if( ( ( laser.Accessibility & MTBAccessibility.Operational ) == 0 ) ||
                ( ( Accessibility & MTBAccessibility.Operational ) == 0 ) )
                throw new MTBException( MTBResource.Instance.GetResString( "errNotControllable" ),
                                        MTBExceptionCode.AccessDenied );
            // Are the laser-onoff-switch's available?
            if( !laser.HasOnOff )
                return false;

            // Are we allowed to control this?
            if( string.IsNullOrEmpty( clientID ) )
            {
                if( laser.IsLocked || IsLocked )
                    throw new MTBException( MTBResource.Instance.GetResString( "errLocked" ),
                                            MTBExceptionCode.Locked );
            }
            else
                if( laser.IsLockedForOtherClient( clientID ) || IsLockedForOtherClient( clientID ) )
                    throw new MTBException( MTBResource.Instance.GetResString( "errWrongLockingID" ),
                                            MTBExceptionCode.WrongLockingID );

            // Do not send any commands if we are in interactive mode.
            if( m_InRealtimeMode )
                return false;

            if( MTBRTCtrlLaserModule.TraceSwitch.TraceVerbose )
                log.Debug( "SetLaserOnOff(" + laser.ID + ") OnOff = " + onOff );

            return laser.InternalSetOnOff( onOff );
        }

        /// <summary>
        /// Unlike the line and laser setters, this skips the access and lock checks and ignores
        /// clientID.
        /// </summary>
        public override bool SetLaserShutterState( MTBRTCtrlLaser laser, string clientID, bool open, MTBCmdSetModes mode, int timeout )
        {
            // Do not send any commands if we are in interactive mode.
            if( m_InRealtimeMode )
                return false;

            if( !laser.HasShutter )
                return false;

            if( MTBRTCtrlLaserModule.TraceSwitch.TraceVerbose )
                log.Debug( "SetLaserShutterState(" + laser.LaserShutter.ID + ")  open = " + open.ToString() +
                           " mode = " + mode );

            // The default setting and the busy state are updated before the command, so the
            // component shows as busy even if Open or Close returns false.
            laser.LaserShutter.CreateDefaultSetting().IsOpen = open;
            laser.LaserShutter.Device.UpdateComponentIsBusy( laser.Shutter.ID, BusyState.ToBeBusy );
            if( open )
                return laser.LaserShutter.Open( mode );
            else
                return laser.LaserShutter.Close( mode );
        }

        /// <summary>
        /// Like the laser shutter, this performs no access or lock check.
        /// </summary>
        public override bool SetMainShutterState( String clientID, bool open, MTBCmdSetModes mode, int timeout )
        {
            // Do not send any commands if we are in interactive mode.
            if( m_InRealtimeMode )
                return false;

            if( !HasMainShutter )
                return false;

            if( MTBRTCtrlLaserModule.TraceSwitch.TraceVerbose )
                log.Debug( "SetMainShutterState open = " + open.ToString() );

            m_MainShutter.CreateDefaultSetting().IsOpen = open;
            m_MainShutter.Device.UpdateComponentIsBusy( m_MainShutter.ID, BusyState.ToBeBusy );
            if( open )
                return MainShutter.Open( mode );
            else
                return MainShutter.Close( mode );
        }

        /// <summary>
        /// Tries every line even after a failure, and returns false if any single line failed.
        /// </summary>
        protected override bool SwitchAllLinesOffCmd( MTBCmdSetModes mode, int timeout )
        {
            bool ok = true;
            for( int i = 0; i < m_CtrlLaserLines.Count; i++ )
                if( !m_CtrlLaserLines.ElementAt( i ).Value.SetOnOff( MTBOnOff.Off, mode, timeout ) )
                    ok = false;
            return ok;
        }

        /// <summary>
        /// Read all settings from the microscope and store the information in the own component classes.
        /// Must be called if ConfigurationHasChanged is true.
        /// </summary>
        /// <returns>Error flag</returns>
        public override bool InitFromHardware()
        {
            // The base class reads the hardware only when the configuration is unchanged, and its
            // result is returned. When it has changed, every laser and its first beam are flagged
            // as changed, and false is returned so the caller reloads the configuration. In that
            // case none of the linking below runs.
            bool success = true;
            if( !ConfigurationHasChanged )
                success = base.InitFromHardware();

            if( ConfigurationHasChanged )
            {
                // Only LaserBeams[0] is flagged, so each laser is expected to have at least one
                // beam.
                for( int i = 0; i < NumberOfLasers; i++ )
                {
                    ((MTBRTCtrlLaser) Lasers[i]).ConfigurationHasChanged = true;
                    ((MTBCtrlIdent) Lasers[i].LaserBeams[0]).ConfigurationHasChanged = true;
                }
                return false;
            }

            // The loop for m_CtrlAOTFs MUST be BEFORE the loop for m_CtrlLaserLines!!!!
            foreach( MTBRTCtrlAOTF ctrlAOTF in m_CtrlAOTFs.Values )
            {
                for( int i = 0; i < ctrlAOTF.Channels.Count; i++ )
                    ctrlAOTF.Channels.ElementAt( i ).Value.InitFromHardware();
                // Channel i is paired with AOTF laser line i, so both collections must have the
                // same count and order.
                for( int i = 0; i < ctrlAOTF.Channels.Count; i++ )
                {
                    MTBRTCtrlAOTFChannel channel = ctrlAOTF.Channels[i];
                    channel.AOTFLaserLine = ctrlAOTF.LaserLines[i];
                    channel.AOTFLaserLine.AOTFChannel = channel;
                }
            }

            // Every line is linked to the first AOTF line with the same BeamID across all AOTFs,
            // and to the first laser that owns that beam. If nothing matches, AOTFLaserLine or
            // Laser stays null.
            foreach( MTBRTCtrlLaserLine laserline in m_CtrlLaserLines.Values )
            {
                laserline.AOTFLaserLine = m_CtrlAOTFs.SelectMany( x => x.Value.LaserLines.Values ).FirstOrDefault( x => x.BeamID == laserline.BeamID );
                if( laserline.AOTFLaserLine != null )
                {
                    // This assumes that an AOTF line with a given BeamID also has a beam with that
                    // ID on some laser, because beam is dereferenced without a null check.
                    IMTBRTLaserBeam beam = Lasers.SelectMany( l => l.LaserBeams ).FirstOrDefault( b => b.ID == laserline.BeamID );
                    laserline.AOTFLaserLine.Wavelength = beam.Wavelength;
                }
                laserline.Laser = (MTBRTCtrlLaser) Lasers.FirstOrDefault( l => l.LaserBeams.Any( b => laserline.BeamID == b.ID ) );
            }

            // PATCH: If an MSS board is present, but inactive, the caniface for the relais has a problem
            //        (MT1-2000-144)
            //        Here we try to get the right interface for the on/off switches configured as action 
            //        MTBRTCtrlCanOnOffSwitch
            foreach( MTBRTCtrlOnOffSwitch oosw in LaserOnOffSwitches.Values )
            {
                // A relais is replaced only when one is found for the CAN id. Otherwise the switch
                // keeps its current interface.
                if( oosw is MTBRTCtrlCanOnOffSwitch )
                {
                    String canID = ((MTBRTCtrlCanOnOffSwitch) oosw).CanMtbId;
                    MTBRTCtrlCan29StandAloneRelais relais = GetCanOnOffSwitch( canID );
                    if( relais != null )
                        ((MTBRTCtrlCanOnOffSwitch) oosw).IoSwitch = relais;
                }
            }

            // A laser whose OnOffSwitchName matches no switch ends up with a null OnOffSwitch.
            foreach( MTBRTCtrlLaserLSM laser in Lasers.Cast<MTBRTCtrlLaserLSM>() )
                laser.OnOffSwitch = LaserOnOffSwitches.Values.FirstOrDefault( l => l.UniqueName == laser.OnOffSwitchName );

            return success;
        }

        /// <summary>
        /// The result of the first call is cached, so later calls return it without running the
        /// base initialization again.
        /// </summary>
        public override bool FinishInitialization()
        {
            if( m_IsFinishInitializationCalled )
                return m_LastFinishInitializationResult;
            m_LastFinishInitializationResult = base.FinishInitialization();
            m_IsFinishInitializationCalled = true;
            return m_LastFinishInitializationResult;
        }

        public override bool ReadAndSetLinearisationFromHardware()
        {
            // Always false, because linearisation is not read from the hardware.
            return false;
        }

        #endregion
    }
}
