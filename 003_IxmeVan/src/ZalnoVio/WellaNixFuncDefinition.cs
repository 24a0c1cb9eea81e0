/*
 * Describes the study shown by the host: a separate-pane indicator whose two curves come from the
 * same WellaNixFunc call with the same arguments. The eleven input series are listed in the order
 * the operator reads its positional slots, so reordering them changes what the operator computes.
 * The five integer inputs, with their defaults and allowed ranges, are handed to the operator's
 * Initialize by name.
 */
using System;
using System.Drawing;
using CQG.Operators;

namespace ZalnoVio
{
    /// <summary>
    /// Supplies the study definition: two bar-style curves, LongPerm and ShortPerm, each taking one
    /// output of the WellaNixFunc operator.
    /// </summary>
    public class WellaNixFuncDefinition : IStudyDefinitionFactory
    {
        #region IStudyDefinitionFactory Members

        public StudyDefinition Create()
        {
            StudyDefinition study = StudyDefinition.CreateStudyDefinition("Brivovik Perm Func", "KPermFunc", "Brivovik StatWare");

            //Properties
            study.Overlayed = false;

            //Outputs and Curves
            StudyOutputDefinition Lout = study.Outputs.Add("LongPerm", "WellaNixFunc(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):index, Length, Multiplier, OverBought, OverSold, ProximityFactor):curve1");
            // The expression ends in :curve1, which selects the operator's first output, the one
            // set to 1 for positive codes.
            var Lcurve = study.Curves.Add("LongPerm", Lout);
            study.Layout["Display", "LongPerm", "Color"] = Lcurve.AddColorParameter(Color.Blue);
            study.Layout["Display", "LongPerm", "Weight"] = Lcurve.AddWeightParameter(0.7);
            // Each curve is drawn as bars of the operator's 1, 0 or NaN values.
            study.Layout["Display", "LongPerm", "Display"] = Lcurve.AddCurveTypeParameter(CurveType.Bar);

            StudyOutputDefinition Sout = study.Outputs.Add("ShortPerm", "WellaNixFunc(Open(Input), High(Input), Low(Input), Close(Input), Month(Input), Day(Input), Year(Input), Hour(Input), Minute(Input), TimeOf(Input), TimeOf(Input):Index, Length, Multiplier, OverBought, OverSold, ProximityFactor):curve2");
            var Scurve = study.Curves.Add("ShortPerm", Sout);
            study.Layout["Display", "ShortPerm", "Color"] = Scurve.AddColorParameter(Color.Magenta);
            study.Layout["Display", "ShortPerm", "Weight"] = Scurve.AddWeightParameter(0.7);
            study.Layout["Display", "ShortPerm", "Display"] = Scurve.AddCurveTypeParameter(CurveType.Bar);

            // Inputs
            study.Layout["", "Length"] = study.Parameters.AddInt("Length", 9, 0, 1000);
            // The defaults give multiplier * length = 27, which is the value Initialize returns
            // and the bar number at which permls96C stops returning -42.
            study.Layout["", "Multiplier"] = study.Parameters.AddInt("Multiplier", 3, 0, 1000);
            // OverBought and OverSold are compared with averages on KTM's 0-100 scale, and
            // ProximityFactor is the largest gap between the two averages that still counts as
            // close.
            study.Layout["", "OverBought"] = study.Parameters.AddInt("OverBought", 85, 1, 100);
            study.Layout["", "OverSold"] = study.Parameters.AddInt("OverSold", 15, 1, 100);
            study.Layout["", "ProximityFactor"] = study.Parameters.AddInt("ProximityFactor", 2, 1, 100);

            study.Enablement = new StudyDefinition.StudyEnablement(17, 34);

            return study;
        }

        #endregion
    }
}
