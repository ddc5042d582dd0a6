/*
 * Lets the user type an arithmetic formula over bands A to D and evaluates it on every image
 * pixel. LumetraCustomFormulaRequest parses the text at construction into a compiled delegate plus
 * the list of letters it uses, and checks that each of those letters has a band. The workflow then
 * reads only those bands per pixel, fills a four-slot array and calls Evaluate. A
 * recursive-descent parser builds nested lambdas with the usual precedence and left-to-right
 * grouping. Division by a near-zero value and non-finite results become NaN, so such pixels count
 * as invalid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Lumetra_workspace
{
    internal sealed class LumetraCustomFormulaRequest
    {
        /// <summary>
        /// Parsing happens here, so a syntax error or a used letter without a band throws before
        /// any pixel work starts. A negative band entry counts as unselected.
        /// </summary>
        internal LumetraCustomFormulaRequest(string formula, int[] bands)
        {
            Formula = (formula ?? string.Empty).Trim();
            if (Formula.Length == 0) throw new InvalidOperationException("수식을 입력하세요.");
            Bands = bands ?? new int[0];
            Expression = LumetraCustomFormulaParser.Parse(Formula);
            foreach (int index in Expression.UsedVariables)
                if (index >= Bands.Length || Bands[index] < 0)
                    throw new InvalidOperationException(((char)('A' + index)) + " 밴드를 선택하세요.");
        }
        internal string Formula { get; private set; }
        internal int[] Bands { get; private set; }
        internal LumetraCustomFormulaExpression Expression { get; private set; }
        /// <summary>
        /// Every custom result gets the same fixed name, and the formula text itself travels
        /// separately in the result.
        /// </summary>
        internal string ResultName { get { return "사용자 정의"; } }
    }

    internal sealed class LumetraCustomFormulaWorkflow
    {
        internal Task<LumetraSpectralIndexResult> ExecuteAsync(EnviLoader document, LumetraCustomFormulaRequest request,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => Execute(document, request, progress, cancellationToken), cancellationToken);
        }

        private static LumetraSpectralIndexResult Execute(EnviLoader document, LumetraCustomFormulaRequest request,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            if (document == null || document.Header == null) throw new InvalidOperationException("계산할 영상을 먼저 불러오세요.");
            if (request == null) throw new InvalidOperationException("사용자 정의 수식이 없습니다.");
            EnviHeader header = document.Header;
            int width = header.Samples, height = header.Lines;
            if (width < 1 || height < 1) throw new InvalidOperationException("영상 크기 정보가 올바르지 않습니다.");
            // The request constructor only checked that each used letter has a non-negative band.
            // This check adds the upper bound taken from the loaded image's header.
            foreach (int variable in request.Expression.UsedVariables)
                if (request.Bands[variable] < 0 || request.Bands[variable] >= header.Bands)
                    throw new InvalidOperationException(((char)('A' + variable)) + " 밴드 번호가 영상 범위를 벗어났습니다.");

            float[] values = new float[checked(width * height)];
            int validPixels = 0;
            using (var session = document.OpenReadSession())
            {
                for (int y = 0; y < height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int x = 0; x < width; x++)
                    {
                        // There is one slot for each of A to D. Only the used slots are filled,
                        // and the compiled delegate reads only letters that appeared in the
                        // formula, so the unused zeros are never read.
                        double[] variables = new double[4];
                        bool ignored = false;
                        foreach (int variable in request.Expression.UsedVariables)
                        {
                            double value = session.GetValue(x, y, request.Bands[variable]);
                            // This uses the same skip rule as the fixed band operations: a
                            // non-finite value, or one exactly equal to the header's ignore value,
                            // makes the whole pixel NaN.
                            if (!Finite(value) || (header.DataIgnoreValue.HasValue && value == header.DataIgnoreValue.Value))
                                { ignored = true; break; }
                            variables[variable] = value;
                        }
                        double result = ignored ? double.NaN : request.Expression.Evaluate(variables);
                        if (Finite(result)) { values[y * width + x] = (float)result; validPixels++; }
                        else values[y * width + x] = float.NaN;
                    }
                    // Reports the same 0 to 70 scale used by the fixed band operations.
                    if (progress != null) progress.Report(checked((int)(((long)(y + 1) * 70L) / height)));
                }
            }
            if (validPixels == 0) throw new InvalidOperationException("계산 가능한 유효 픽셀이 없습니다.");
            string bands = Describe(header, request);
            // Sets the custom-formula flag and keeps the formula text on the result. The
            // band-operation flag is left false.
            return new LumetraSpectralIndexResult(request.ResultName, LumetraSpectralIndexWorkflow.Render(values, width, height, progress, cancellationToken),
                bands, validPixels, values, width, height, false, true, request.Formula);
        }

        private static string Describe(EnviHeader header, LumetraCustomFormulaRequest request)
        {
            var names = new List<string>();
            bool hasWavelength = header.Wavelength != null && header.Wavelength.Count == header.Bands;
            foreach (int variable in request.Expression.UsedVariables)
            {
                int band = request.Bands[variable];
                string item = string.Format("{0}: Band {1}", (char)('A' + variable), band + 1);
                if (hasWavelength && Finite(header.Wavelength[band]))
                    item += string.Format(" ({0:0.0}{1})", header.Wavelength[band],
                        string.IsNullOrWhiteSpace(header.WavelengthUnit) ? "" : " " + header.WavelengthUnit);
                names.Add(item);
            }
            return string.Join(Environment.NewLine, names);
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>
    /// Wraps the compiled formula together with the zero-based indices of the letters it
    /// references.
    /// </summary>
    internal sealed class LumetraCustomFormulaExpression
    {
        private readonly Func<double[], double> evaluate;
        internal LumetraCustomFormulaExpression(Func<double[], double> evaluate, int[] usedVariables)
        {
            this.evaluate = evaluate;
            UsedVariables = usedVariables;
        }
        internal int[] UsedVariables { get; private set; }
        internal double Evaluate(double[] values)
        {
            // Maps NaN and infinite outputs to NaN so callers need only one invalid marker.
            try { double value = evaluate(values); return double.IsNaN(value) || double.IsInfinity(value) ? double.NaN : value; }
            catch (DivideByZeroException) { return double.NaN; }
        }
    }

    internal static class LumetraCustomFormulaParser
    {
        /// <summary>
        /// RequireEnd must run after ReadExpression, because it rejects leftover characters and
        /// formulas that use no band letter.
        /// </summary>
        internal static LumetraCustomFormulaExpression Parse(string formula)
        {
            Parser parser = new Parser(formula);
            Func<double[], double> expression = parser.ReadExpression();
            parser.RequireEnd();
            return new LumetraCustomFormulaExpression(expression, parser.UsedVariables.ToArray());
        }

        private sealed class Parser
        {
            private readonly string text;
            private int position;
            /// <summary>
            /// Holds each letter index once, in order of first appearance. For example, "B - A * B"
            /// gives [1, 0], and Describe lists bands in this order.
            /// </summary>
            internal readonly List<int> UsedVariables = new List<int>();
            internal Parser(string formula)
            {
                // The Unicode minus sign is mapped to an ASCII hyphen, so text written like the
                // display formulas can still be parsed.
                text = (formula ?? string.Empty).Replace('−', '-');
            }
            /// <summary>
            /// Grammar: an expression is terms joined by + or -, and a term is unary factors joined
            /// by * or /. This gives multiplication and division higher precedence. Because left is
            /// rebuilt on each loop, "A - B - C" evaluates as (A - B) - C.
            /// </summary>
            internal Func<double[], double> ReadExpression()
            {
                Func<double[], double> left = ReadTerm();
                for (;;)
                {
                    // The current left is copied into l before the new lambda is built. Capturing
                    // left directly would make the lambda call itself after the reassignment.
                    if (Take('+')) { Func<double[], double> right = ReadTerm(); Func<double[], double> l = left; left = v => l(v) + right(v); }
                    else if (Take('-')) { Func<double[], double> right = ReadTerm(); Func<double[], double> l = left; left = v => l(v) - right(v); }
                    else break;
                }
                return left;
            }
            private Func<double[], double> ReadTerm()
            {
                Func<double[], double> left = ReadUnary();
                for (;;)
                {
                    if (Take('*')) { Func<double[], double> right = ReadUnary(); Func<double[], double> l = left; left = v => l(v) * right(v); }
                    else if (Take('/')) { Func<double[], double> right = ReadUnary(); Func<double[], double> l = left; left = v => { double d = right(v); return Math.Abs(d) < 1e-12 ? double.NaN : l(v) / d; }; }
                    else break;
                }
                return left;
            }
            private Func<double[], double> ReadUnary()
            {
                // Signs can stack: "--A" evaluates to A, and "-+A" evaluates to -A.
                if (Take('+')) return ReadUnary();
                if (Take('-')) { Func<double[], double> value = ReadUnary(); return v => -value(v); }
                return ReadPrimary();
            }
            private Func<double[], double> ReadPrimary()
            {
                SkipWhitespace();
                if (Take('('))
                {
                    Func<double[], double> value = ReadExpression();
                    if (!Take(')')) throw Error("닫는 괄호 ')'가 필요합니다.");
                    return value;
                }
                if (position < text.Length)
                {
                    // Letters are matched case-insensitively, so "a" and "A" both read the first
                    // band slot.
                    char c = char.ToUpperInvariant(text[position]);
                    if (c >= 'A' && c <= 'D')
                    {
                        position++;
                        int index = c - 'A';
                        if (!UsedVariables.Contains(index)) UsedVariables.Add(index);
                        return values => values[index];
                    }
                }
                // A number is a run of digits and dots with no sign or exponent; signs come from
                // ReadUnary. ".5" parses, but "1.2.3" fails TryParse and throws the format error.
                int start = position;
                while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.')) position++;
                if (position > start)
                {
                    double constant;
                    if (!double.TryParse(text.Substring(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out constant))
                        throw Error("숫자 형식이 올바르지 않습니다.");
                    return values => constant;
                }
                throw Error("A~D, 숫자, 괄호 및 사칙연산만 사용할 수 있습니다.");
            }
            internal void RequireEnd()
            {
                SkipWhitespace();
                if (position != text.Length) throw Error("수식 끝에 올 수 없는 문자가 있습니다.");
                // A formula made only of constants, such as "1 + 2", is rejected here.
                if (UsedVariables.Count == 0) throw Error("수식에 A~D 밴드 기호를 하나 이상 사용하세요.");
            }
            private bool Take(char character)
            {
                // Whitespace is skipped before every token test, so spaces may appear between any
                // tokens.
                SkipWhitespace();
                if (position >= text.Length || text[position] != character) return false;
                position++;
                return true;
            }
            private void SkipWhitespace() { while (position < text.Length && char.IsWhiteSpace(text[position])) position++; }
            private InvalidOperationException Error(string message) { return new InvalidOperationException(message); }
        }
    }
}
