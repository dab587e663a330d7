namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The calibration of an NLO laser: its named values (list 0) and, for each beam that needs
    /// one, a table of GDD positions by wavelength (a simple in/out list "GDDPositions&lt;beam
    /// ID&gt;", read in segments). A subclass gives the laser type's defaults; a beam's table is
    /// made from its default curve when it is first needed. Changes to a table are stored at once.
    /// </summary>
    public class MTBRTLaserCalibration : MTBRTCalibrationBase
    {
        private static readonly Version LatestVersion = new Version(1, 0, 0, 0);

        private const string GddTableID = "GDDPositions";

        /// <summary>
        /// The calibrated GDD position of the beam at the wavelength (nm), read from its table.
        /// Throws when the beam has no GDD table or the table has fewer than two points.
        /// </summary>
        public double GetGDDPositionForWavelength(int beamID, int wavelength)
        {
            MTBRTCalibrationListSimpleInOut table = GetGddTable(beamID);
            if (table == null || table.CalibrationDataList.Count < 2)
            {
                throw new InvalidOperationException("No GDD positions for beam " + beamID.ToString(CultureInfo.InvariantCulture));
            }
            return table.GetOutputFromInput(wavelength);
        }

        /// <summary>
        /// Puts the position into the beam's table at the wavelength (replacing a point there) and
        /// stores the calibration.
        /// </summary>
        public bool AddGDDPosition(int beamID, int wavelength, double position)
        {
            MTBRTCalibrationListSimpleInOut table = GetGddTable(beamID);
            if (table == null)
            {
                return false;
            }
            table.CalibrationDataList.RemoveAll(v => v.Input == wavelength);
            table.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(wavelength, position));
            table.CalibrationDataList.Sort((a, b) => a.Input.CompareTo(b.Input));
            table.RecalculateMinMax();
            return StoreToFile();
        }

        /// <summary>
        /// Replaces the beam's table with the default curve and stores the calibration.
        /// </summary>
        public bool ResetGDDPositionTable(int beamID)
        {
            MTBRTCalibrationListSimpleInOut table = GetGddTable(beamID);
            if (table == null)
            {
                return false;
            }
            object[] lists = CurrentCalibration.CalibrationList;
            lists[Array.IndexOf(lists, table)] = CreateDefaultGddTable(beamID);
            return StoreToFile();
        }

        /// <summary>
        /// Adds a line to the errors for a missing calibration and for each GDD table that has too
        /// few points to be read.
        /// </summary>
        public void Validate(string id, ref string infoMessages, ref string errorMessages)
        {
            List<string> errors = new List<string>();
            if (!IsInitialized || CurrentCalibration.CalibrationList == null)
            {
                errors.Add(id + ": No laser calibration.");
            }
            else
            {
                errors.AddRange(CurrentCalibration.CalibrationList.OfType<MTBRTCalibrationListSimpleInOut>()
                    .Where(t => t.Id != null && t.Id.StartsWith(GddTableID) && t.CalibrationDataList.Count < 2)
                    .Select(t => id + ": The GDD table " + t.Id + " has fewer than two points."));
            }
            if (errors.Count > 0)
            {
                errorMessages = string.Join("\n", new[] { errorMessages }.Where(m => !string.IsNullOrEmpty(m)).Concat(errors));
            }
        }

        protected override bool GenerateDefaultValues(string serialNumber)
        {
            GetCalibrationForSerialNumber(serialNumber);
            CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation { StructureVersion = LatestVersion.ToString(4) };
            MTBRTCalibrationListUniqueData values = new MTBRTCalibrationListUniqueData();
            GenerateDefaultCalibrationValues(ref values);
            CurrentCalibration.CalibrationList = new object[] { values };
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// The default named values of the laser type; none here.
        /// </summary>
        protected virtual void GenerateDefaultCalibrationValues(ref MTBRTCalibrationListUniqueData list)
        {
        }

        /// <summary>
        /// Makes the table empty, with wavelength (nm) in and GDD position out, read in segments;
        /// a subclass adds the points of its curve.
        /// </summary>
        protected virtual void GenerateDefaultGDDCurve(int beamID, ref MTBRTCalibrationListSimpleInOut list)
        {
            list.Id = GddTableID + beamID.ToString(CultureInfo.InvariantCulture);
            list.InputUnit = "nm";
            list.Interpolation = enumCalibrationIterpolationMode.Segments;
            list.CalibrationDataList.Clear();
        }

        /// <summary>
        /// Whether the beam has a GDD table; none here.
        /// </summary>
        protected virtual bool NeedGDDPositionsForBeam(int beamID)
        {
            return false;
        }

        /// <summary>
        /// The GDD table of the beam, made from the default curve when the calibration has none
        /// yet; null when the beam needs none or there is no calibration.
        /// </summary>
        private MTBRTCalibrationListSimpleInOut GetGddTable(int beamID)
        {
            if (!IsInitialized || !NeedGDDPositionsForBeam(beamID))
            {
                return null;
            }
            string tableID = GddTableID + beamID.ToString(CultureInfo.InvariantCulture);
            object[] lists = CurrentCalibration.CalibrationList ?? new object[0];
            MTBRTCalibrationListSimpleInOut table = lists.OfType<MTBRTCalibrationListSimpleInOut>().FirstOrDefault(t => t.Id == tableID);
            if (table == null)
            {
                table = CreateDefaultGddTable(beamID);
                CurrentCalibration.CalibrationList = lists.Concat(new object[] { table }).ToArray();
            }
            return table;
        }

        private MTBRTCalibrationListSimpleInOut CreateDefaultGddTable(int beamID)
        {
            MTBRTCalibrationListSimpleInOut table = new MTBRTCalibrationListSimpleInOut();
            GenerateDefaultGDDCurve(beamID, ref table);
            return table;
        }
    }
}
