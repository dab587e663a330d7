// Replacement of the maker's API assembly: a calibration curve of (input, output) points, e.g.
// wavelength in nm to servo steps, with the conversion in both directions.
namespace ZENLELIO.MTB.Api
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// How a curve is read between its points. Callers spell the linear mode two ways.
    /// </summary>
    public enum enumCalibrationIterpolationMode
    {
        /// <summary>One straight line fitted through all points (least squares).</summary>
        Linear,
        linear = Linear,

        /// <summary>Straight segments from point to point; beyond the ends the end segment goes on.</summary>
        Segments,
    }

    public class MTBRTCalibrationListSimpleInOutValue
    {
        public MTBRTCalibrationListSimpleInOutValue()
        {
        }

        public MTBRTCalibrationListSimpleInOutValue(double input, double output)
        {
            Input = input;
            Output = output;
        }

        public double Input { get; set; }

        public double Output { get; set; }
    }

    /// <summary>
    /// A curve of (input, output) points in the unit InputUnit. With fewer than two points (or
    /// points that give no slope) a value passes unchanged.
    /// </summary>
    public class MTBRTCalibrationListSimpleInOut
    {
        public MTBRTCalibrationListSimpleInOut()
        {
            CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
        }

        public string Id { get; set; }

        public string InputUnit { get; set; }

        public enumCalibrationIterpolationMode Interpolation { get; set; }

        public List<MTBRTCalibrationListSimpleInOutValue> CalibrationDataList { get; set; }

        public double MinInput { get; set; }

        public double MaxInput { get; set; }

        public double MinOutput { get; set; }

        public double MaxOutput { get; set; }

        /// <summary>
        /// Takes the input and output ranges from the points; to be called after points change.
        /// </summary>
        public void RecalculateMinMax()
        {
            bool any = CalibrationDataList.Count > 0;
            MinInput = any ? CalibrationDataList.Min(v => v.Input) : 0.0;
            MaxInput = any ? CalibrationDataList.Max(v => v.Input) : 0.0;
            MinOutput = any ? CalibrationDataList.Min(v => v.Output) : 0.0;
            MaxOutput = any ? CalibrationDataList.Max(v => v.Output) : 0.0;
        }

        public double GetOutputFromInput(double input)
        {
            return Convert(input, true);
        }

        public double GetInputFromOutput(double output)
        {
            return Convert(output, false);
        }

        private double Convert(double x, bool forward)
        {
            Func<MTBRTCalibrationListSimpleInOutValue, double> from = v => forward ? v.Input : v.Output;
            Func<MTBRTCalibrationListSimpleInOutValue, double> to = v => forward ? v.Output : v.Input;
            List<MTBRTCalibrationListSimpleInOutValue> points = CalibrationDataList.OrderBy(from).ToList();
            if (points.Count < 2)
            {
                return x;
            }

            if (Interpolation == enumCalibrationIterpolationMode.Segments)
            {
                int i = 1;
                while (i < points.Count - 1 && from(points[i]) < x)
                {
                    i++;
                }
                double x0 = from(points[i - 1]), x1 = from(points[i]);
                return x1 == x0 ? to(points[i]) : to(points[i - 1]) + (x - x0) * (to(points[i]) - to(points[i - 1])) / (x1 - x0);
            }

            // One line output = meanOut + slope * (input - meanIn), read forward or backward.
            double meanIn = points.Average(v => v.Input), meanOut = points.Average(v => v.Output);
            double sxx = points.Sum(v => (v.Input - meanIn) * (v.Input - meanIn));
            double sxy = points.Sum(v => (v.Input - meanIn) * (v.Output - meanOut));
            if (sxx == 0.0 || sxy == 0.0)
            {
                return x;
            }
            double slope = sxy / sxx;
            return forward ? meanOut + (x - meanIn) * slope : meanIn + (x - meanOut) / slope;
        }
    }
}
