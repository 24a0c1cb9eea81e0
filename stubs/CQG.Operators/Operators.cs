// Stand-in for CQG's API (CQG.Operators): the operator contract the host calls. Only the members
// the studies use, written from their callers.
using System;
using System.Collections.Generic;

namespace CQG.Operators
{
    /// <summary>
    /// State the host keeps for an operator between calls and hands back as a deep clone.
    /// </summary>
    public interface IDeepCloneable
    {
        object DeepClone();
    }

    /// <summary>
    /// Handed to Initialize by the host; the studies keep it but call nothing on it.
    /// </summary>
    public interface IBarsRebuilder
    {
    }

    /// <summary>
    /// A study operator: Initialize returns the lookback, Calculate runs once per bar.
    /// </summary>
    public interface IOperator
    {
        int Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder);

        void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives);
    }

    /// <summary>
    /// Names the operator's signature: "Name(@, ..., Param, ...) : [curve1, ...]".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CQGOperatorAttribute : Attribute
    {
        public string Signature;
        public bool FillInvalids;

        public CQGOperatorAttribute(string signature)
        {
            Signature = signature;
        }
    }
}
