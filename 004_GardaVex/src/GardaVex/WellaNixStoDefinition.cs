/*
 * Builds the definition the platform loads for this study: four line curves, each reading one
 * output of the WellaNixSto operator, plus the four integer inputs that the operator parses in
 * Initialize. Every output uses the same operator expression and differs only in its :curveN
 * suffix. The curve numbers must therefore stay in step with the order in which the operator
 * writes io_outputs: OverBought, OverSold, PermD, PermK. The eleven arguments before Length are
 * bar series that the operator reads by position, from Open at index 0 through the TimeOf index
 * series at index 10.
 */
#region Using Directives

using System.Drawing;
using CQG.Operators;

#endregion

namespace GardaVex
{
    /// <summary>
    /// Factory the platform calls to build the study's definition: four output curves bound to
    /// WellaNixSto and four user parameters.
    /// </summary>
    public class WellaNixStoDefinition : IStudyDefinitionFactory
    {
        public StudyDefinition Create()
        {
            // Create a StudyDefinition instance that defines your operator
            StudyDefinition studyDef = StudyDefinition.CreateStudyDefinition(
                        "WellaNix Sto", "KPermSto", "Brivovik StatWare");

            // Apply attributes to the new instance, if needed
            studyDef.Overlayed = false;

            // Define the outputs of the operator
            StudyOutputDefinition overbought = studyDef.Outputs.Add("OverBought",
                        "WellaNixSto(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Length, Multiplier, OverBought, OverSold):curve1");
            // Each curve is registered under its output's name, and its colour, weight and
            // line-type settings go under the Display group of the layout. The three blocks below
            // repeat this pattern.
            IStudyCurveDefinition overboughtCurveDef = studyDef.Curves.Add("OverBought", overbought);
            studyDef.Layout["Display", "OverBought", "Color"] = overboughtCurveDef.AddColorParameter(Color.Black, 0);
            studyDef.Layout["Display", "OverBought", "Weight"] = overboughtCurveDef.AddWeightParameter(0.7);
            studyDef.Layout["Display", "OverBought", "Display"] = overboughtCurveDef.AddCurveTypeParameter(CurveType.Line, null);


            // curve2 is the operator's io_outputs[1], which carries the OverSold parameter value.
            StudyOutputDefinition oversold = studyDef.Outputs.Add("OverSold",
                        "WellaNixSto(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Length, Multiplier, OverBought, OverSold):curve2");
            IStudyCurveDefinition oversoldCurveDef = studyDef.Curves.Add("OverSold", oversold);
            studyDef.Layout["Display", "OverSold", "Color"] = oversoldCurveDef.AddColorParameter(Color.Black, 0);
            studyDef.Layout["Display", "OverSold", "Weight"] = oversoldCurveDef.AddWeightParameter(0.7);
            studyDef.Layout["Display", "OverSold", "Display"] = oversoldCurveDef.AddCurveTypeParameter(CurveType.Line, null);


            // curve3 is io_outputs[2], the record's PermD, which PermSto averages from its TDS
            // values.
            StudyOutputDefinition permD = studyDef.Outputs.Add("PermD",
                "WellaNixSto(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Length, Multiplier, OverBought, OverSold):curve3");
            IStudyCurveDefinition permDCurveDef = studyDef.Curves.Add("PermD", permD);
            studyDef.Layout["Display", "PermD", "Color"] = permDCurveDef.AddColorParameter(Color.Black, 0);
            studyDef.Layout["Display", "PermD", "Weight"] = permDCurveDef.AddWeightParameter(0.7);
            studyDef.Layout["Display", "PermD", "Display"] = permDCurveDef.AddCurveTypeParameter(CurveType.Line, null);



            // curve4 is io_outputs[3], PermK, and it is the only curve drawn in purple rather than
            // black.
            StudyOutputDefinition permK = studyDef.Outputs.Add("PermK",
                "WellaNixSto(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Length, Multiplier, OverBought, OverSold):curve4");
            IStudyCurveDefinition permKCurveDef = studyDef.Curves.Add("PermK", permK);
            studyDef.Layout["Display", "PermK", "Color"] = permKCurveDef.AddColorParameter(Color.Purple, 0);
            studyDef.Layout["Display", "PermK", "Weight"] = permKCurveDef.AddWeightParameter(0.7);
            studyDef.Layout["Display", "PermK", "Display"] = permKCurveDef.AddCurveTypeParameter(CurveType.Line, null);



            // Define the parameters of the operator
            studyDef.Layout[string.Empty, "Length"] = studyDef.Parameters.AddInt("Length", 9, 0, 1000);

            // With the defaults Length 9 and Multiplier 3, PermSto's look-back window is 27 bars
            // and Initialize returns 54. Length also caps the smoothing span at min(9, 2 * 3) = 6.
            studyDef.Layout[string.Empty, "Multiplier"] = studyDef.Parameters.AddInt("Multiplier", 3, 0, 1000);

            // OverBought and OverSold are copied unchanged into curve1 and curve2 once a bar has a
            // full window. Initialize clamps OverBought to at most 100 and OverSold to at least 0.
            studyDef.Layout[string.Empty, "OverBought"] = studyDef.Parameters.AddInt("OverBought", 85, 1, 100);

            studyDef.Layout[string.Empty, "OverSold"] = studyDef.Parameters.AddInt("OverSold", 15, 1, 100);



            studyDef.Enablement = new StudyDefinition.StudyEnablement(
                /* i_minVersion      */ 17,
                /* i_useTimeAndSales */ 34
                );

            // Return the definition instance
            return studyDef;
        }
    }
}
