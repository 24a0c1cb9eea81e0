// Stand-in for the host that runs a study (CQG Integrated Client can't be had here). It loads the
// study library, builds a study from its definition, finds the operator its output expression
// names, feeds it bar windows the way the host does and collects what it outputs and draws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CQG.Operators;
using CQG.Operators.Primitives;

namespace StudyRunner
{
    public class Bar
    {
        public DateTime Date;
        public double Open, High, Low, Close;
    }

    /// <summary>
    /// What one bar's calls gave: each curve's value and the primitives added on that bar.
    /// </summary>
    public class BarResult
    {
        public Bar Bar;
        public List<KeyValuePair<string, double>> Curves = new List<KeyValuePair<string, double>>();
        public List<object> Primitives = new List<object>();

        public double this[string curve] => Curves.First(c => c.Key == curve).Value;
    }

    public static class Runner
    {
        private static readonly DateTime Year1900 = new DateTime(1900, 1, 1);
        private static readonly Assembly Studies = Assembly.Load("BrivovikStudies");

        public static List<Bar> ReadBars(string path)
        {
            return File.ReadLines(path).Skip(1).Where(line => line.Trim().Length > 0).Select(line =>
            {
                var f = line.Split(',');
                return new Bar
                {
                    Date = DateTime.ParseExact(f[0].Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Open = double.Parse(f[1], CultureInfo.InvariantCulture),
                    High = double.Parse(f[2], CultureInfo.InvariantCulture),
                    Low = double.Parse(f[3], CultureInfo.InvariantCulture),
                    Close = double.Parse(f[4], CultureInfo.InvariantCulture)
                };
            }).ToList();
        }

        /// <summary>
        /// The study whose abbreviation or name matches, built by its definition's Create().
        /// </summary>
        public static StudyDefinition FindStudy(string abbreviation)
        {
            foreach (var type in Studies.GetTypes().Where(t => typeof(IStudyDefinitionFactory).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var study = ((IStudyDefinitionFactory)Activator.CreateInstance(type)).Create();
                if (string.Equals(study.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(study.Name, abbreviation, StringComparison.OrdinalIgnoreCase))
                    return study;
            }
            throw new ArgumentException("No study named " + abbreviation);
        }

        /// <summary>
        /// Runs the study over the bars: parameters are the definition's defaults overridden by
        /// <paramref name="overrides"/>. Initialize's exceptions (a value that does not parse) pass
        /// to the caller.
        /// </summary>
        public static List<BarResult> Run(string abbreviation, IList<Bar> bars, IDictionary<string, string> overrides = null)
        {
            var study = FindStudy(abbreviation);
            var parameters = new Dictionary<string, string>();
            foreach (var p in study.Parameters)
                parameters[p.Name] = Convert.ToString(p.DefaultValue);
            foreach (var o in overrides ?? new Dictionary<string, string>())
                parameters[study.Parameters.Select(p => p.Name).FirstOrDefault(n => string.Equals(n, o.Key, StringComparison.OrdinalIgnoreCase)) ?? o.Key] = o.Value;

            var results = bars.Select(b => new BarResult { Bar = b }).ToList();
            // Outputs that differ only in their :curveN suffix share one operator run.
            var runs = new Dictionary<string, List<double[]>>();
            foreach (var curve in study.Curves)
            {
                var expression = curve.Output.Expression;
                var call = expression.Substring(0, expression.LastIndexOf(')') + 1);
                var suffix = expression.Substring(call.Length).Trim();
                if (!runs.ContainsKey(Normalize(call)))
                    runs[Normalize(call)] = RunOperator(call, parameters, bars, results);
                int output = suffix.StartsWith(":curve", StringComparison.OrdinalIgnoreCase) ? int.Parse(suffix.Substring(6)) - 1 : 0;
                for (int t = 0; t < bars.Count; t++)
                    results[t].Curves.Add(new KeyValuePair<string, double>(curve.Name, runs[Normalize(call)][t][output]));
            }
            return results;
        }

        private static List<double[]> RunOperator(string expression, IDictionary<string, string> parameters, IList<Bar> bars, List<BarResult> results)
        {
            string function = expression.Substring(0, expression.IndexOf('(')).Trim();
            var operatorType = Studies.GetTypes().First(t => t.GetCustomAttribute<CQGOperatorAttribute>() != null
                && Normalize(t.GetCustomAttribute<CQGOperatorAttribute>().Signature).StartsWith(Normalize(function) + "("));
            string signature = operatorType.GetCustomAttribute<CQGOperatorAttribute>().Signature;
            var slots = Arguments(signature.Substring(0, signature.LastIndexOf(')') + 1)).Count(a => a == "@");
            int outputCount = Arguments(signature.Substring(signature.LastIndexOf('[') - 1).Replace('[', '(').Replace(']', ')')).Count;
            var series = Arguments(expression).Take(slots).Select(a => Series(a, bars)).ToArray();

            var op = (IOperator)Activator.CreateInstance(operatorType);
            int lookback = op.Initialize(parameters, null);

            var outputs = new List<double[]>();
            IDeepCloneable state = null;
            for (int t = 0; t < bars.Count; t++)
            {
                var inputs = series.Select(s => (IList<double>)Enumerable.Range(t - lookback + 1, lookback)
                    .Select(i => i < 0 ? double.NaN : s[i]).ToList()).ToArray();
                var output = Enumerable.Repeat(double.NaN, outputCount).ToArray();
                var io_state = state == null ? null : (IDeepCloneable)state.DeepClone();
                op.Calculate(inputs, output, ref io_state, results[t].Primitives);
                state = io_state;
                outputs.Add(output);
            }
            return outputs;
        }

        /// <summary>
        /// The values of one @ argument for every bar, e.g. "High(Input)" or "ATR(Input, Sim, 10)".
        /// </summary>
        private static double[] Series(string argument, IList<Bar> bars)
        {
            string name = Normalize(argument);
            string function = name.Substring(0, name.IndexOf('('));
            var values = new double[bars.Count];
            for (int i = 0; i < bars.Count; i++)
            {
                var b = bars[i];
                // An invalid bar (no close) gives NaN for every input, as the host sends it.
                if (double.IsNaN(b.Close))
                {
                    values[i] = double.NaN;
                    continue;
                }
                switch (function)
                {
                    case "open": values[i] = b.Open; break;
                    case "high": values[i] = b.High; break;
                    case "low": values[i] = b.Low; break;
                    case "close": values[i] = b.Close; break;
                    case "month": values[i] = b.Date.Month; break;
                    case "day": values[i] = b.Date.Day; break;
                    case "year": values[i] = b.Date.Year; break;
                    case "hour": values[i] = b.Date.Hour; break;
                    case "minute": values[i] = b.Date.Minute; break;
                    case "mid": values[i] = (b.High + b.Low) / 2; break;
                    case "atr":
                        int n = int.Parse(Arguments(argument).Last());
                        int first = Math.Max(0, i - n + 1);
                        values[i] = Enumerable.Range(first, i - first + 1).Average(j => TrueRange(bars, j));
                        break;
                    case "timeof":
                        var minute = new DateTime(b.Date.Year, b.Date.Month, b.Date.Day, b.Date.Hour, b.Date.Minute, 0);
                        values[i] = name.EndsWith(":index")
                            ? Enumerable.Range(0, i).Count(j => bars[j].Date >= minute && bars[j].Date < minute.AddMinutes(1))
                            : (minute - Year1900).TotalMinutes;
                        break;
                    default: throw new ArgumentException("Unknown input " + argument);
                }
            }
            return values;
        }

        private static double TrueRange(IList<Bar> bars, int i)
        {
            if (i == 0) return bars[i].High - bars[i].Low;
            return Math.Max(bars[i].High, bars[i - 1].Close) - Math.Min(bars[i].Low, bars[i - 1].Close);
        }

        /// <summary>
        /// The top-level arguments of "Name(a, b(c, d), e)".
        /// </summary>
        private static List<string> Arguments(string call)
        {
            var args = new List<string>();
            int depth = 0, start = call.IndexOf('(') + 1;
            for (int i = start; i < call.Length; i++)
            {
                char c = call[i];
                if (c == '(') depth++;
                else if (c == ')' && depth-- == 0 || c == ',' && depth == 0)
                {
                    args.Add(call.Substring(start, i - start).Trim());
                    start = i + 1;
                    if (c == ')') break;
                }
            }
            return args;
        }

        private static string Normalize(string text)
        {
            return new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// One line for a primitive drawn while bar t was calculated: kind, bar time, value, text or
        /// symbol, colour, tooltip.
        /// </summary>
        public static string Describe(object primitive, IList<Bar> bars, int t)
        {
            switch (primitive)
            {
                case TextPrimitive text:
                    return "Text " + Where(text.Position, bars, t) + " \"" + text.Text + "\" " + text.TextColor.Name;
                case SymbolPrimitive symbol:
                    return "Symbol " + Where(symbol.Position, bars, t) + " " + symbol.Symbol + " " + symbol.Color.Name + " \"" + symbol.Tooltip + "\"";
                case LinePrimitive line:
                    return "Line " + Where(line.Point1, bars, t) + " -> " + Where(line.Point2, bars, t) + " " + line.Pen.Color.Name
                        + (line.Pen.Style == 0 ? " solid" : " dashed") + " \"" + line.Tooltip + "\"";
                default:
                    return primitive.GetType().Name;
            }
        }

        private static string Where(ChartPosition position, IList<Bar> bars, int t)
        {
            int i = t + position.Time.Offset;
            string time = position.Time.Time.HasValue ? Format(position.Time.Time.Value)
                : i >= 0 && i < bars.Count ? Format(bars[i].Date) : "bar " + i;
            return time + " " + Format(position.Value);
        }

        public static string Format(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        public static string Format(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
