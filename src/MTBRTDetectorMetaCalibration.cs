namespace ZENLELIO.MTB.MicControl
{
    using System.Globalization;
    using System.Linq;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The calibration of a detector with several channels (a meta detector). A subclass builds
    /// its default data from unique data (with the coarse discriminator entry) and the list of
    /// its channels; this class reads the voltages from the unique data and the corrections of each
    /// input channel from the channel list.
    /// </summary>
    public abstract class MTBRTDetectorMetaCalibration : MTBRTCalibrationBase
    {
        /// <summary>
        /// The high voltage of the FCS mode (unique data "FcsVoltage"); 0 when there is none.
        /// </summary>
        public double FcsVoltage
        {
            get { return GetUniqueValue("FcsVoltage"); }
        }

        /// <summary>
        /// The high voltage of the photon counting mode (unique data "PhotonCountingVoltage"); 0
        /// when there is none.
        /// </summary>
        public double PhotonCountingVoltage
        {
            get { return GetUniqueValue("PhotonCountingVoltage"); }
        }

        /// <summary>
        /// The null offset of an input channel; 0 for a channel the calibration does not list.
        /// </summary>
        public double GetNullOffset(int inputChannelNo)
        {
            MTBRTCalibrationListMetaDetectorValue channel = GetChannel(inputChannelNo);
            return channel != null ? channel.NullOffset : 0.0;
        }

        /// <summary>
        /// The gain correction of an input channel; 1 for a channel the calibration does not list.
        /// </summary>
        public double GetGainCorrection(int inputChannelNo)
        {
            MTBRTCalibrationListMetaDetectorValue channel = GetChannel(inputChannelNo);
            return channel != null ? channel.GainCorrection : 1.0;
        }

        /// <summary>
        /// Adds the coarse discriminator level (0) to the unique data when it has none, so that a
        /// stored level survives a conversion.
        /// </summary>
        protected void AddDiscriCoarse(MTBRTCalibrationListUniqueData uniqueData)
        {
            if (uniqueData.CalibrationUniqueDataValues.All(v => v.Key != "DiscriCoarse"))
            {
                uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue { Key = "DiscriCoarse", Value = "0" });
            }
        }

        /// <summary>
        /// Makes the channel list; it lists no channel, so that every channel is uncorrected until
        /// a calibration sets its values.
        /// </summary>
        protected void GenerateChannelCalibration(ref MTBRTCalibrationListMetaDetector channelCalibration)
        {
            if (channelCalibration == null)
            {
                channelCalibration = new MTBRTCalibrationListMetaDetector();
            }
        }

        private double GetUniqueValue(string key)
        {
            string text;
            double value;
            MTBRTCalibrationListUniqueData uniqueData = GetList<MTBRTCalibrationListUniqueData>();
            return uniqueData != null && uniqueData.GetValue(key, out text) &&
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }

        private MTBRTCalibrationListMetaDetectorValue GetChannel(int inputChannelNo)
        {
            MTBRTCalibrationListMetaDetector channels = GetList<MTBRTCalibrationListMetaDetector>();
            return channels != null ? channels.Values.FirstOrDefault(v => v.InputChannelNo == inputChannelNo) : null;
        }

        private T GetList<T>()
            where T : class
        {
            if (!IsInitialized || CurrentCalibration == null || CurrentCalibration.CalibrationList == null)
            {
                return null;
            }
            return CurrentCalibration.CalibrationList.OfType<T>().FirstOrDefault();
        }
    }
}
