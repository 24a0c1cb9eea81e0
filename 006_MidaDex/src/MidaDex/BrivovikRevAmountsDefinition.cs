/*
 * Defines a separate-pane study with four stair-step curves and four numeric inputs for the
 * KRevAmounts operator. Each curve is bound to one output of the same KRevAmounts expression. The
 * expression takes the chart's prices, date fields, TimeOf and its index, followed by the Dev1,
 * Dev2, Dev3 and NumBars parameters by name. The four expression strings differ only in their
 * :curveN suffix, so any change to the argument list must be made in all four identically.
 */
using CQG.Operators;
using System.Drawing;

namespace MidaDex
{
	public class BrivovikRevAmountsDefinition : IStudyDefinitionFactory
	{
		public StudyDefinition Create()
		{
			StudyDefinition res = StudyDefinition.CreateStudyDefinition("Brivovik Rev Amounts", "KRevAmounts", "Brivovik StatWare");
			res.Overlayed = false;

			{
				// The expression must match the CQGOperator signature on
				// BrivovikRevAmountsOperator: eleven series inputs, then Dev1, Dev2, Dev3, NumBars
				// in that order; ":curve1" selects the first operator output.
				StudyOutputDefinition varWarn = res.Outputs.Add("Warn", "KRevAmounts(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Dev1, Dev2, Dev3, NumBars):curve1");
				IStudyCurveDefinition curveWarn = res.Curves.Add("Warn", varWarn);
				// The Warn curve is red; the three Rev curves below are dark blue, with the same
				// weight and stair-step style.
				res.Layout["Display", "Warn", "Color"] = curveWarn.AddColorParameter(Color.Red);
				res.Layout["Display", "Warn", "Weight"] = curveWarn.AddWeightParameter(0.7);
				res.Layout["Display", "Warn", "Display"] = curveWarn.AddCurveTypeParameter(CurveType.StairStep);
			}
			
			
			{
				// Same expression as Warn, with :curve2 selecting the operator's second output,
				// which it fills with the Dev1 band.
				StudyOutputDefinition varRev1 = res.Outputs.Add("Rev1", "KRevAmounts(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Dev1, Dev2, Dev3, NumBars):curve2");
				IStudyCurveDefinition curveRev1 = res.Curves.Add("Rev1", varRev1);
				res.Layout["Display", "Rev1", "Color"] = curveRev1.AddColorParameter(Color.DarkBlue);
				res.Layout["Display", "Rev1", "Weight"] = curveRev1.AddWeightParameter(0.7);
				res.Layout["Display", "Rev1", "Display"] = curveRev1.AddCurveTypeParameter(CurveType.StairStep);
			}
			
			
			{
				StudyOutputDefinition varRev2 = res.Outputs.Add("Rev2", "KRevAmounts(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Dev1, Dev2, Dev3, NumBars):curve3");
				IStudyCurveDefinition curveRev2 = res.Curves.Add("Rev2", varRev2);
				res.Layout["Display", "Rev2", "Color"] = curveRev2.AddColorParameter(Color.DarkBlue);
				res.Layout["Display", "Rev2", "Weight"] = curveRev2.AddWeightParameter(0.7);
				res.Layout["Display", "Rev2", "Display"] = curveRev2.AddCurveTypeParameter(CurveType.StairStep);
			}
			
			{
				StudyOutputDefinition varRev3 = res.Outputs.Add("Rev3", "KRevAmounts(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Dev1, Dev2, Dev3, NumBars):curve4");
				IStudyCurveDefinition curveRev3 = res.Curves.Add("Rev3", varRev3);
				res.Layout["Display", "Rev3", "Color"] = curveRev3.AddColorParameter(Color.DarkBlue);
				res.Layout["Display", "Rev3", "Weight"] = curveRev3.AddWeightParameter(0.7);
				res.Layout["Display", "Rev3", "Display"] = curveRev3.AddCurveTypeParameter(CurveType.StairStep);
			}
			
			
			// These names are the ones used in the expressions above, and the operator's
			// Initialize reads them back as strings under the same keys; each value is limited to
			// 0 to 1000.
			res.Layout[string.Empty, "Dev1"] = res.Parameters.AddFloat("Dev1", 1, 0, 1000);
			res.Layout[string.Empty, "Dev2"] = res.Parameters.AddFloat("Dev2", 2.2, 0, 1000);
			res.Layout[string.Empty, "Dev3"] = res.Parameters.AddFloat("Dev3", 3.6, 0, 1000);
			// The operator's Initialize returns twice this value, 60 with the default of 30.
			res.Layout[string.Empty, "NumBars"] = res.Parameters.AddInt("NumBars", 30, 0, 1000);
			
			
			res.Enablement = new StudyDefinition.StudyEnablement(17, 34);

			return res;
		}
	}
}
