namespace ZENLELIO.MTB.MicControl
{
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// A unit of a continual component's position: the scaled values at the two ends of its raw
    /// (AD) range, linear in between. In the configuration:
    /// &lt;Scale Unit="nm" MinScaledValue="400" MaxScaledValue="700" MinADValue="0" MaxADValue="3000"/&gt;.
    /// </summary>
    public class MTBScale
    {
        public string Unit { get; set; }

        public double MinScaledValue { get; set; }

        public double MaxScaledValue { get; set; }

        public int MinADValue { get; set; }

        public int MaxADValue { get; set; }

        public static MTBScale FromXml(XmlElement node)
        {
            return new MTBScale
            {
                Unit = node.GetAttribute("Unit"),
                MinScaledValue = double.Parse(node.GetAttribute("MinScaledValue"), CultureInfo.InvariantCulture),
                MaxScaledValue = double.Parse(node.GetAttribute("MaxScaledValue"), CultureInfo.InvariantCulture),
                MinADValue = int.Parse(node.GetAttribute("MinADValue"), CultureInfo.InvariantCulture),
                MaxADValue = int.Parse(node.GetAttribute("MaxADValue"), CultureInfo.InvariantCulture),
            };
        }

        public double GetScaledValue(double adValue)
        {
            if (MaxADValue == MinADValue)
            {
                return MinScaledValue;
            }
            return MinScaledValue + (adValue - MinADValue) * (MaxScaledValue - MinScaledValue) / (MaxADValue - MinADValue);
        }

        /// <summary>
        /// The AD value of a scaled value; the scaled values at both ends must differ.
        /// </summary>
        public double GetADValue(double scaledValue)
        {
            return MinADValue + (scaledValue - MinScaledValue) * (MaxADValue - MinADValue) / (MaxScaledValue - MinScaledValue);
        }
    }
}
