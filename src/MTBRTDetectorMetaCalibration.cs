namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The calibration of a detector with several channels (a meta detector). A subclass builds
    /// its default data from unique data (with the coarse discriminator entry) and the list of
    /// its channels.
    /// </summary>
    public abstract class MTBRTDetectorMetaCalibration : MTBRTCalibrationBase
    {
        /// <summary>
        /// Adds the coarse discriminator entries to the unique data; none are defined yet.
        /// </summary>
        protected void AddDiscriCoarse(MTBRTCalibrationListUniqueData uniqueData)
        {
        }

        /// <summary>
        /// Makes the channel list; it holds no channel values yet.
        /// </summary>
        protected void GenerateChannelCalibration(ref MTBRTCalibrationListMetaDetector channelCalibration)
        {
            if (channelCalibration == null)
            {
                channelCalibration = new MTBRTCalibrationListMetaDetector();
            }
        }
    }
}
