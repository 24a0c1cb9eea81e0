/*
 * Builds the study definition the host uses to chart the stop operator: four line curves and six
 * parameters. Each output is an expression that calls DevStops with eleven bar series and the six
 * parameters. Its :curveN suffix picks one of the operator's four results: curve1 is the warning
 * stop and curve2 to curve4 are the three deviation stops. The parameter names added at the end
 * must match the keys DevStopsOperator.Initialize reads from i_params, because a missing key or
 * unparsable value there throws.
 */
using CQG.Operators;
using System.Drawing;

namespace DevStops_CQG
{
  /// <summary>
  /// Helper class to create definition of the operator.
  /// </summary>
  public class DevStopsDefinition : IStudyDefinitionFactory
  {
    public StudyDefinition Create()
    {
      var studyDefinition = StudyDefinition.CreateStudyDefinition("Brivovik Dev Stops", "KDevStops", "Brivovik RenroRa");

      studyDefinition.Overlayed = true;

      // The order of the input list fixes the i_inputs indices in Calculate: Open, High, Low and
      // Close are 0 to 3; Month, Day, Year, Hour and Minute are 4 to 8; TimeOf is 9; and
      // TimeOf:index is 10.
      var WarningStopOut = 
          studyDefinition.Outputs.Add(
              "WarningStop", 
              "DevStops(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, FMA, SMA, Dev1, Dev2, Dev3, NumBars):curve1");
      var WarningStopCurve = studyDefinition.Curves.Add("WarningStop", WarningStopOut);
      // Only the warning stop is red; the three deviation stops share dark blue, weight 0.7 and a
      // line plot.
      studyDefinition.Layout["Display", "WarningStop", "Color"] = WarningStopCurve.AddColorParameter(Color.Red, 0);
      studyDefinition.Layout["Display", "WarningStop", "Weight"] = WarningStopCurve.AddWeightParameter(0.7);
      studyDefinition.Layout["Display", "WarningStop", "Display"] = WarningStopCurve.AddCurveTypeParameter(CurveType.LinePlot);

      // curve2 is io_outputs[1], the stop placed Dev1 deviations further out than the warning
      // stop.
      var Dev1Out =
          studyDefinition.Outputs.Add(
              "DevStop1",
              "DevStops(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index , FMA, SMA, Dev1, Dev2, Dev3, NumBars):curve2");
      var Dev1Curve = studyDefinition.Curves.Add("DevStop1", Dev1Out);
      studyDefinition.Layout["Display", "DevStop1", "Color"] = Dev1Curve.AddColorParameter(Color.DarkBlue, 0);
      studyDefinition.Layout["Display", "DevStop1", "Weight"] = Dev1Curve.AddWeightParameter(0.7);
      studyDefinition.Layout["Display", "DevStop1", "Display"] = Dev1Curve.AddCurveTypeParameter(CurveType.LinePlot);

      var Dev2Out =
          studyDefinition.Outputs.Add(
              "DevStop2",
              "DevStops(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, FMA, SMA, Dev1, Dev2, Dev3, NumBars):curve3");
      var Dev2Curve = studyDefinition.Curves.Add("DevStop2", Dev2Out);
      studyDefinition.Layout["Display", "DevStop2", "Color"] = Dev2Curve.AddColorParameter(Color.DarkBlue, 0);
      studyDefinition.Layout["Display", "DevStop2", "Weight"] = Dev2Curve.AddWeightParameter(0.7);
      studyDefinition.Layout["Display", "DevStop2", "Display"] = Dev2Curve.AddCurveTypeParameter(CurveType.LinePlot);

      var Dev3Out =
          studyDefinition.Outputs.Add(
              "DevStop3",
              "DevStops(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, FMA, SMA, Dev1, Dev2, Dev3, NumBars):curve4");
      var Dev3Curve = studyDefinition.Curves.Add("DevStop3", Dev3Out);
      studyDefinition.Layout["Display", "DevStop3", "Color"] = Dev3Curve.AddColorParameter(Color.DarkBlue, 0);
      studyDefinition.Layout["Display", "DevStop3", "Weight"] = Dev3Curve.AddWeightParameter(0.7);
      studyDefinition.Layout["Display", "DevStop3", "Display"] = Dev3Curve.AddCurveTypeParameter(CurveType.LinePlot);

      // Param section.
      studyDefinition.Layout["", "FMA"] = studyDefinition.Parameters.AddInt("FMA", 10, 0, 1000);
      studyDefinition.Layout["", "SMA"] = studyDefinition.Parameters.AddInt("SMA", 21, 0, 1000);
      // With the defaults 1.0, 2.2 and 3.6, the three stops sit 1, 2.2 and 3.6 deviation units
      // beyond the warning stop.
      studyDefinition.Layout["", "Dev1"] = studyDefinition.Parameters.AddFloat("Dev1", 1.0, 0, 1000);
      studyDefinition.Layout["", "Dev2"] = studyDefinition.Parameters.AddFloat("Dev2", 2.2, 0, 1000);
      studyDefinition.Layout["", "Dev3"] = studyDefinition.Parameters.AddFloat("Dev3", 3.6, 0, 1000);
      // NumBars is the window length for the range statistics in DevStops, and Initialize returns
      // twice its value.
      studyDefinition.Layout["", "NumBars"] = studyDefinition.Parameters.AddInt("NumBars", 30, 0, 1000);

      studyDefinition.Enablement = new StudyDefinition.StudyEnablement(17, 34);

      return studyDefinition;
    }
  }
}
