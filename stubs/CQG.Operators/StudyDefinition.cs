// Stand-in for CQG's API (CQG.Operators): the study definition a factory builds. It records what
// it is given so that the runner can read names, expressions and parameter defaults back.
using System.Collections.Generic;
using System.Drawing;

namespace CQG.Operators
{
    public interface IStudyDefinitionFactory
    {
        StudyDefinition Create();
    }

    public enum CurveType
    {
        Line,
        LinePlot,
        Bar,
        StairStep,
        StepLine,
        Dash,
        ctMergedBarStrip
    }

    /// <summary>
    /// One output: its name and the operator expression, e.g. "DevStops(Open(Input), ...):curve2".
    /// </summary>
    public class StudyOutputDefinition
    {
        public string Name;
        public string Expression;
    }

    /// <summary>
    /// A parameter with its default; a check parameter's default is 1 or 0.
    /// </summary>
    public class StudyParameterDefinition
    {
        public string Name;
        public object DefaultValue;
    }

    public interface IStudyCurveDefinition
    {
        string Name { get; }
        StudyOutputDefinition Output { get; }
        StudyParameterDefinition AddColorParameter(Color color, int index = 0);
        StudyParameterDefinition AddWeightParameter(double weight);
        StudyParameterDefinition AddCurveTypeParameter(CurveType curveType, object options = null);
    }

    public class StudyDefinition
    {
        public string Name;
        public string Abbreviation;
        public string Group;
        public bool Overlayed;
        public StudyEnablement Enablement;
        public OutputList Outputs = new OutputList();
        public CurveList Curves = new CurveList();
        public ParameterList Parameters = new ParameterList();
        public LayoutTable Layout = new LayoutTable();

        public static StudyDefinition CreateStudyDefinition(string name, string abbreviation, string group)
        {
            return new StudyDefinition { Name = name, Abbreviation = abbreviation, Group = group };
        }

        public class StudyEnablement
        {
            public int MinVersion;
            public int UseTimeAndSales;

            public StudyEnablement(int minVersion, int useTimeAndSales)
            {
                MinVersion = minVersion;
                UseTimeAndSales = useTimeAndSales;
            }
        }

        public class OutputList : List<StudyOutputDefinition>
        {
            public StudyOutputDefinition Add(string name, string expression)
            {
                var output = new StudyOutputDefinition { Name = name, Expression = expression };
                Add(output);
                return output;
            }
        }

        public class CurveList : List<IStudyCurveDefinition>
        {
            public IStudyCurveDefinition Add(string name, StudyOutputDefinition output)
            {
                var curve = new Curve(name, output);
                Add(curve);
                return curve;
            }
        }

        public class ParameterList : List<StudyParameterDefinition>
        {
            public StudyParameterDefinition AddInt(string name, int defaultValue, int min, int max)
            {
                return Put(name, defaultValue);
            }

            public StudyParameterDefinition AddFloat(string name, double defaultValue, double min, double max)
            {
                return Put(name, defaultValue);
            }

            public StudyParameterDefinition AddCheck(string name, bool defaultValue)
            {
                return Put(name, defaultValue ? 1 : 0);
            }

            private StudyParameterDefinition Put(string name, object defaultValue)
            {
                var parameter = new StudyParameterDefinition { Name = name, DefaultValue = defaultValue };
                Add(parameter);
                return parameter;
            }
        }

        /// <summary>
        /// Where each parameter shows in the settings dialog, keyed by its path.
        /// </summary>
        public class LayoutTable : Dictionary<string, StudyParameterDefinition>
        {
            public StudyParameterDefinition this[string section, string name, string item]
            {
                set { this[section + "/" + name + "/" + item] = value; }
            }

            public StudyParameterDefinition this[string section, string name]
            {
                set { this[section + "/" + name] = value; }
            }
        }

        private class Curve : IStudyCurveDefinition
        {
            public string Name { get; private set; }
            public StudyOutputDefinition Output { get; private set; }

            public Curve(string name, StudyOutputDefinition output)
            {
                Name = name;
                Output = output;
            }

            public StudyParameterDefinition AddColorParameter(Color color, int index = 0)
            {
                return new StudyParameterDefinition { Name = "Color", DefaultValue = color };
            }

            public StudyParameterDefinition AddWeightParameter(double weight)
            {
                return new StudyParameterDefinition { Name = "Weight", DefaultValue = weight };
            }

            public StudyParameterDefinition AddCurveTypeParameter(CurveType curveType, object options = null)
            {
                return new StudyParameterDefinition { Name = "Display", DefaultValue = curveType };
            }
        }
    }
}
