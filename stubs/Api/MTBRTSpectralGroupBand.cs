// Replacement of the maker's API assembly: a spectral band for one detector of the spectral group.
namespace ZENLELIO.MTB.Api
{
    public enum MTBRTSpectralGroupDetectorType
    {
        None,
        Short,
        Center,
        Long,
    }

    public interface IMTBRTSpectralGroupBand
    {
        string DetectorID { get; }

        double ShortWavelength { get; }

        double LongWavelength { get; }

        /// <summary>
        /// The band keeps its values; the others are fitted around it.
        /// </summary>
        bool Fix { get; }
    }

    public class MTBRTSpectralGroupBand : IMTBRTSpectralGroupBand
    {
        public MTBRTSpectralGroupBand()
        {
        }

        public MTBRTSpectralGroupBand(IMTBRTSpectralGroupBand band)
        {
            DetectorID = band.DetectorID;
            ShortWavelength = band.ShortWavelength;
            LongWavelength = band.LongWavelength;
            Fix = band.Fix;
        }

        public string DetectorID { get; set; }

        public double ShortWavelength { get; set; }

        public double LongWavelength { get; set; }

        public bool Fix { get; set; }

        /// <summary>
        /// The detector's place, from its ID: "Short", "Center" or "Meta", "Long".
        /// </summary>
        public MTBRTSpectralGroupDetectorType DetectorType
        {
            get
            {
                if (DetectorID == null)
                {
                    return MTBRTSpectralGroupDetectorType.None;
                }
                if (DetectorID.Contains("Short"))
                {
                    return MTBRTSpectralGroupDetectorType.Short;
                }
                if (DetectorID.Contains("Center") || DetectorID.Contains("Meta"))
                {
                    return MTBRTSpectralGroupDetectorType.Center;
                }
                return DetectorID.Contains("Long") ? MTBRTSpectralGroupDetectorType.Long : MTBRTSpectralGroupDetectorType.None;
            }
        }
    }
}
