/*
 * Builds the CQG study definition through the IStudyDefinitionFactory interface. Create registers
 * one overlaid output whose expression feeds bar prices, date and time parts, Mid, a 10-period ATR
 * and six user parameters into KEES. It then attaches one curve to that output and exposes the
 * curve's color, weight and display style, plus the six parameters with their defaults.
 */
using CQG.Operators;
using System.Drawing;

namespace KEES_CQG
{
	public class KEESDefinition : IStudyDefinitionFactory
	{
		public StudyDefinition Create()
		{
			StudyDefinition studyDefinition;
			studyDefinition = StudyDefinition.CreateStudyDefinition("Brivovik KEES", "CyreLio", "Brivovik StatWare");
			studyDefinition.Overlayed = true;

			// The last six arguments of the expression use the same names as the parameters added
			// below.
			StudyOutputDefinition CyreLio =
				studyDefinition.Outputs.Add("CyreLio", "KEES(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), Mid(Input), ATR(Input, Sim, 10), TimeOf(Input), OutsideReversal, OutsideSame, Dots, Length, Multiplier, DrawPrimatives)");
			IStudyCurveDefinition KEESCurve = studyDefinition.Curves.Add("KEESCurve", CyreLio);

			studyDefinition.Layout["Display", "", "Color"] = KEESCurve.AddColorParameter(Color.Black, 0);
			studyDefinition.Layout["Display", "", "Weight"] = KEESCurve.AddWeightParameter(0.7D);
			studyDefinition.Layout["Display", "", "Display"] = KEESCurve.AddCurveTypeParameter(CurveType.ctMergedBarStrip, null);

			studyDefinition.Layout["", "OutsideReversal"] = studyDefinition.Parameters.AddCheck("OutsideReversal", true);
			studyDefinition.Layout["", "OutsideSame"] = studyDefinition.Parameters.AddCheck("OutsideSame", true);
			studyDefinition.Layout["", "Dots"] = studyDefinition.Parameters.AddCheck("Dots", true);
			// Length defaults to 9, and Multiplier below defaults to 3, each within a range of 0
			// to 1000.
			studyDefinition.Layout["", "Length"] = studyDefinition.Parameters.AddInt("Length", 9, 0, 1000);
			studyDefinition.Layout["", "Multiplier"] = studyDefinition.Parameters.AddInt("Multiplier", 3, 0, 1000);
			studyDefinition.Layout["", "DrawPrimatives"] = studyDefinition.Parameters.AddCheck("DrawPrimatives", true);
			studyDefinition.Enablement = new StudyDefinition.StudyEnablement(17, 34);
			return studyDefinition;
		}
	}
}
