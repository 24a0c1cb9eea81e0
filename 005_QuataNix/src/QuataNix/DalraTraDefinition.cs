using CQG.Operators;
using System.Drawing;

namespace QuataNix
{
    public class DalraTraDefinition : IStudyDefinitionFactory
    {
        public StudyDefinition Create()
        {
            // Defines the study's outputs, curves and parameters. Only curves 1 and 2 of the
            // operator are exposed here, as the KPO line and the peak-out line.
            StudyDefinition brivovik = StudyDefinition.CreateStudyDefinition("DalraTra", "DalraTra", "Brivovik StatWare");
            
            // The oscillator is drawn in its own pane rather than over price bars.
            brivovik.Overlayed = false;

            // The argument order in this expression must match the CQGOperator signature on
            // DalraTraOperator. The ten bar inputs come first, then the parameters by name, and
            // ":curve1" picks the first output.
            StudyOutputDefinition KO = brivovik.Outputs.Add("KPO", "DalraTra(Open(@), High(@), Low(@), Close(@), Month(@), Day(@), Year(@), Hour(@), Minute(@), TimeOf(@), BridgeFilter, ShortCycle, LongCycle, NumBars, PeakFilter, PeakFixed, PeakStdDev, ShowAllDivs, SlopeFilter, Tolerance, DrawPrimatives):curve1");

            IStudyCurveDefinition CKO = brivovik.Curves.Add("KPO", KO);
            brivovik.Layout["Display", "KPO", "Color"] = CKO.AddColorParameter(Color.DarkGreen, 0);
            brivovik.Layout["Display", "KPO", "Weight"] = CKO.AddWeightParameter(0.7);
            brivovik.Layout["Display", "KPO", "Display"] = CKO.AddCurveTypeParameter(CurveType.Line, null);


            // Same expression as the KPO output. Only the selected curve differs, so both outputs
            // share one operator calculation.
            StudyOutputDefinition LO = brivovik.Outputs.Add("POLine", "DalraTra(Open(@), High(@), Low(@), Close(@), Month(@), Day(@), Year(@), Hour(@), Minute(@), TimeOf(@), BridgeFilter, ShortCycle, LongCycle, NumBars, PeakFilter, PeakFixed, PeakStdDev, ShowAllDivs, SlopeFilter, Tolerance, DrawPrimatives):curve2");

            IStudyCurveDefinition CLO = brivovik.Curves.Add("POLine", LO);
            brivovik.Layout["Display", "POLine", "Color"] = CLO.AddColorParameter(Color.Blue, 0);
            brivovik.Layout["Display", "POLine", "Weight"] = CLO.AddWeightParameter(0.7);
            brivovik.Layout["Display", "POLine", "Display"] = CLO.AddCurveTypeParameter(CurveType.Dash, null);

            // Every parameter accepts 0 to 1000. The operator does not range-check them again, so
            // a 0 cycle or bar count reaches the KPO engine as is.
            brivovik.Layout["", "BridgeFilter"] = brivovik.Parameters.AddInt("BridgeFilter", 2, 0, 1000);
            brivovik.Layout["", "ShortCycle"] = brivovik.Parameters.AddInt("ShortCycle", 8, 0, 1000);
            brivovik.Layout["", "LongCycle"] = brivovik.Parameters.AddInt("LongCycle", 65, 0, 1000);
            brivovik.Layout["", "NumBars"] = brivovik.Parameters.AddInt("NumBars", 55, 0, 1000);
            brivovik.Layout["", "PeakFilter"] = brivovik.Parameters.AddFloat("PeakFilter", 0, 0, 1000);
            brivovik.Layout["", "PeakFixed"] = brivovik.Parameters.AddFloat("PeakFixed", 200, 0, 1000);
            brivovik.Layout["", "PeakStdDev"] = brivovik.Parameters.AddFloat("PeakStdDev", 2.25, 0, 1000);
            // Check parameters reach the operator as integers, and only 1 is read as true.
            brivovik.Layout["", "ShowAllDivs"] = brivovik.Parameters.AddCheck("ShowAllDivs", false);
            brivovik.Layout["", "SlopeFilter"] = brivovik.Parameters.AddFloat("SlopeFilter", 0.01, 0, 1000);
            brivovik.Layout["", "Tolerance"] = brivovik.Parameters.AddInt("Tolerance", 2, 0, 1000);
            brivovik.Layout["", "DrawPrimatives"] = brivovik.Parameters.AddCheck("DrawPrimatives", true);
            brivovik.Enablement = new StudyDefinition.StudyEnablement((byte)17, (byte)34);

            return brivovik;
        }
    }
}
