/*
 * Describes the ValnoLix study to the platform: one output that is not overlaid, computed by the
 * ValnoLix operator, one bar-style curve drawn from that output, and eleven settings. The output
 * formula passes ten price and time series and then the settings, in the same order as the
 * operator's attribute signature. The setting names become the keys ValnoLixOperator.Initialize
 * reads, so renaming or reordering a setting here needs the same change there.
 */
namespace MidaRo
{
	using CQG.Operators;
	using System.Drawing;

	/// <summary>
	/// Factory the platform calls to describe the ValnoLix study: its output, its one displayed
	/// curve and the eleven user settings.
	/// </summary>
	public class ValnoLixDefinition : IStudyDefinitionFactory
	{
		public StudyDefinition Create()
		{
			StudyDefinition studyDefinition = StudyDefinition.CreateStudyDefinition("ValnoLix", "ValnoLix", "Brivovik StatWare");

			studyDefinition.Overlayed = false;

			// create an output
			var output = studyDefinition.Outputs.Add("KCD_HistoVal", "ValnoLix(Open(@), High(@), Low(@), Close(@), Month(@), Day(@), Year(@), Hour(@), Minute(@), TimeOf(@), BridgeFilter, ShortCycle, LongCycle, NumBars, PeakFilter, PeakFixed, PeakStdDev, ShowAllDivs, SlopeFilter, Tolerance, DrawPrimatives):curve1");

			// create curves
			var kcdCurveDef = studyDefinition.Curves.Add("KCD_Divergence", output);
			studyDefinition.Layout["Display", "KCD_Divergence", "Color"] = kcdCurveDef.AddColorParameter(Color.DarkGreen, 0);           // Color
			studyDefinition.Layout["Display", "KCD_Divergence", "Weight"] = kcdCurveDef.AddWeightParameter(0.7);                      // StudyCurve Weight
			studyDefinition.Layout["Display", "KCD_Divergence", "Display"] = kcdCurveDef.AddCurveTypeParameter(CurveType.Bar, null); // StudyCurve display type

			// Initialize parses the integer settings with Int32.TryParse and the float settings
			// with Double.TryParse and throws when either fails, so changing a setting's kind here
			// must be matched there.
			StudyParameterDefinition bridgeFilterParam = studyDefinition.Parameters.AddInt("BridgeFilter", 2, 0, 1000);
			StudyParameterDefinition shortCycleParam = studyDefinition.Parameters.AddInt("ShortCycle", 8, 0, 1000);
			StudyParameterDefinition longCycleParam = studyDefinition.Parameters.AddInt("LongCycle", 65, 0, 1000);
			StudyParameterDefinition numBarsParam = studyDefinition.Parameters.AddInt("NumBars", 55, 0, 1000);
			StudyParameterDefinition peakFilterParam = studyDefinition.Parameters.AddFloat("PeakFilter", 15, 0, 1000);
			StudyParameterDefinition peakFixedParam = studyDefinition.Parameters.AddFloat("PeakFixed", 90, 0, 1000);
			StudyParameterDefinition peakStdDevParam = studyDefinition.Parameters.AddFloat("PeakStdDev", 2, 0, 1000);
			// Initialize reads check settings as integers and treats only 1 as on; ShowAllDivs
			// defaults to off and DrawPrimatives to on.
			StudyParameterDefinition showAllDivsParam = studyDefinition.Parameters.AddCheck("ShowAllDivs", false);
			StudyParameterDefinition slopeFilterParam = studyDefinition.Parameters.AddFloat("SlopeFilter", 0.01, 0, 1000);
			StudyParameterDefinition toleranceParam = studyDefinition.Parameters.AddInt("Tolerance", 2, 0, 1000);
			// The key is spelled DrawPrimatives because both Initialize and the output formula
			// look it up by that exact text.
			StudyParameterDefinition drawPrimitivesParam = studyDefinition.Parameters.AddCheck("DrawPrimatives", true);

			// Each setting goes into the unnamed top-level layout group under its own name, in the
			// order it was added above.
			studyDefinition.Layout["", "BridgeFilter"] = bridgeFilterParam;
			studyDefinition.Layout["", "ShortCycle"] = shortCycleParam;
			studyDefinition.Layout["", "LongCycle"] = longCycleParam;
			studyDefinition.Layout["", "NumBars"] = numBarsParam;
			studyDefinition.Layout["", "PeakFilter"] = peakFilterParam;
			studyDefinition.Layout["", "PeakFixed"] = peakFixedParam;
			studyDefinition.Layout["", "PeakStdDev"] = peakStdDevParam;
			studyDefinition.Layout["", "ShowAllDivs"] = showAllDivsParam;
			studyDefinition.Layout["", "SlopeFilter"] = slopeFilterParam;
			studyDefinition.Layout["", "Tolerance"] = toleranceParam;
			studyDefinition.Layout["", "DrawPrimatives"] = drawPrimitivesParam;

			studyDefinition.Enablement = new StudyDefinition.StudyEnablement(17, 34);
			return studyDefinition;
		}
	}
}
