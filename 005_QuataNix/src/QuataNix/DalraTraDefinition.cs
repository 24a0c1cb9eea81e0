/*
 * Builds the CQG study definition that displays DalraTra in its own pane. Two outputs each call
 * the DalraTra operator expression on the ten bar series plus the named parameters: curve1 is
 * drawn as the solid dark green KPO line and curve2 as the dashed blue POLine. The operator's
 * other three outputs are not plotted here. The parameter names in both expressions are the same
 * names registered in Parameters further down, where each gets its default and range.
 */
using CQG.Operators;
using System.Drawing;

namespace QuataNix
{
    public class DalraTraDefinition : IStudyDefinitionFactory
    {
        public StudyDefinition Create()
        {
            StudyDefinition studyDefinition = StudyDefinition.CreateStudyDefinition("DalraTra", "DalraTra", "Brivovik StatWare");
            
            // Not overlaid, so the curves get their own pane instead of sitting on the price bars.
            studyDefinition.Overlayed = false;

            // The argument order in this expression must match the CQGOperator signature on
            // DalraTraOperator. The ten bar inputs come first, then the parameters by name, and
            // ":curve1" picks the first output.
            StudyOutputDefinition kpoOutput = studyDefinition.Outputs.Add("KPO", "DalraTra(Open(@), High(@), Low(@), Close(@), Month(@), Day(@), Year(@), Hour(@), Minute(@), TimeOf(@), BridgeFilter, ShortCycle, LongCycle, NumBars, PeakFilter, PeakFixed, PeakStdDev, ShowAllDivs, SlopeFilter, Tolerance, DrawPrimatives):curve1");

            IStudyCurveDefinition kpoCurve = studyDefinition.Curves.Add("KPO", kpoOutput);
            studyDefinition.Layout["Display", "KPO", "Color"] = kpoCurve.AddColorParameter(Color.DarkGreen, 0);
            studyDefinition.Layout["Display", "KPO", "Weight"] = kpoCurve.AddWeightParameter(0.7);
            studyDefinition.Layout["Display", "KPO", "Display"] = kpoCurve.AddCurveTypeParameter(CurveType.Line, null);


            // Same argument list as the KPO output, picking the second result, so a parameter
            // added to one expression has to be added to the other as well.
            StudyOutputDefinition poLineOutput = studyDefinition.Outputs.Add("POLine", "DalraTra(Open(@), High(@), Low(@), Close(@), Month(@), Day(@), Year(@), Hour(@), Minute(@), TimeOf(@), BridgeFilter, ShortCycle, LongCycle, NumBars, PeakFilter, PeakFixed, PeakStdDev, ShowAllDivs, SlopeFilter, Tolerance, DrawPrimatives):curve2");

            IStudyCurveDefinition poLineCurve = studyDefinition.Curves.Add("POLine", poLineOutput);
            studyDefinition.Layout["Display", "POLine", "Color"] = poLineCurve.AddColorParameter(Color.Blue, 0);
            studyDefinition.Layout["Display", "POLine", "Weight"] = poLineCurve.AddWeightParameter(0.7);
            studyDefinition.Layout["Display", "POLine", "Display"] = poLineCurve.AddCurveTypeParameter(CurveType.Dash, null);

            // Every numeric parameter accepts 0 to 1000. The operator reads them by these names in
            // Initialize, and a checkbox counts as set there only when its text parses to 1.
            studyDefinition.Layout["", "BridgeFilter"] = studyDefinition.Parameters.AddInt("BridgeFilter", 2, 0, 1000);
            studyDefinition.Layout["", "ShortCycle"] = studyDefinition.Parameters.AddInt("ShortCycle", 8, 0, 1000);
            studyDefinition.Layout["", "LongCycle"] = studyDefinition.Parameters.AddInt("LongCycle", 65, 0, 1000);
            studyDefinition.Layout["", "NumBars"] = studyDefinition.Parameters.AddInt("NumBars", 55, 0, 1000);
            studyDefinition.Layout["", "PeakFilter"] = studyDefinition.Parameters.AddFloat("PeakFilter", 0, 0, 1000);
            studyDefinition.Layout["", "PeakFixed"] = studyDefinition.Parameters.AddFloat("PeakFixed", 200, 0, 1000);
            studyDefinition.Layout["", "PeakStdDev"] = studyDefinition.Parameters.AddFloat("PeakStdDev", 2.25, 0, 1000);
            studyDefinition.Layout["", "ShowAllDivs"] = studyDefinition.Parameters.AddCheck("ShowAllDivs", false);
            studyDefinition.Layout["", "SlopeFilter"] = studyDefinition.Parameters.AddFloat("SlopeFilter", 0.01, 0, 1000);
            studyDefinition.Layout["", "Tolerance"] = studyDefinition.Parameters.AddInt("Tolerance", 2, 0, 1000);
            studyDefinition.Layout["", "DrawPrimatives"] = studyDefinition.Parameters.AddCheck("DrawPrimatives", true);
            studyDefinition.Enablement = new StudyDefinition.StudyEnablement(17, 34);

            return studyDefinition;
        }
    }
}
