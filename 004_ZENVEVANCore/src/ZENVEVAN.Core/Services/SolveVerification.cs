/*
 * Checks a worked solution by recomputing what it can, returning a status string, a count of
 * passed checks and, on rejection, a reason code. Verify lets SolveResultParser split the text
 * into solution and answer, then recomputes solution lines shaped like "expression = number". It
 * then confirms the answer either by evaluating a problem that is a bare expression or by deriving
 * a speed from one distance and one time in the problem. All arithmetic goes through
 * TryCalculate's capped recursive-descent evaluator over decimal.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZENVEVAN.Core.Services;

public static class SolveVerification
{
    private const string Number = @"[+-]?\d{1,18}(?:[.,]\d{1,8})?";
    /// <summary>
    /// All patterns are case-insensitive, culture-invariant and limited to 100 ms per match; a
    /// timeout throws RegexMatchTimeoutException.
    /// </summary>
    private static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Whole answer: an optional one-letter "x =", a number (up to 8 decimals, dot or comma), an
    /// optional unit such as "км/ч", and an optional final period.
    /// </summary>
    private static readonly Regex NumericAnswer = Rx(@"\A\s*(?:[a-zа-я]\s*=\s*)?(?<number>[+-]?\d{1,18}(?:[.,]\d{1,8})?)\s*(?<unit>[a-zа-я/²³^0-9]+)?\s*[.!]?\s*\z");
    /// <summary>
    /// Matches a line like "S = 12 * 3 = 36 м". The expression allows no letters, so lines with
    /// variables are skipped, and the final \s* absorbs a '\r' left over from CRLF text.
    /// </summary>
    private static readonly Regex Equation = Rx(@"\A\s*(?:[a-zа-я]\s*=\s*)?(?<expression>[\d\s.,()+*/^×÷−–-]{1,128})\s*=\s*(?<number>[+-]?\d{1,18}(?:[.,]\d{1,8})?)\s*(?<unit>[a-zа-я/²³^0-9]+)?\s*[.;]?\s*\z");
    private static readonly Regex SimpleProblem = Rx(@"\A\s*(?:(?:вычисли(?:те)?|посчитай|calculate)\s*:?\s*)?(?<expression>[\d\s.,()+*/^×÷−–-]{1,128})\s*[?=]?\s*\z");
    private static readonly Regex Quantities = Rx(@"(?<![\d.,])(?<number>\d{1,12}(?:[.,]\d{1,8})?)\s*(?<unit>километров|километра|километр|метров|метра|метр|секунд(?:ы|а)?|минут(?:ы|а)?|час(?:ов|а)?|км|м|с)\b");
    private static readonly Regex VelocityQuestion = Rx(@"\b(?:скорость|скорости|speed)\b");
    /// <summary>
    /// Counts every number so TryVelocity can demand that the two quantities are the only ones in
    /// the problem.
    /// </summary>
    private static readonly Regex AnyNumber = Rx(@"\d+(?:[.,]\d+)?");
    public static SolveVerificationResult Verify(string problem, string text)
    {
        // Oversized input is left Unverified, not rejected.
        if (problem.Length > 8000 || text.Length > 18000)
            return new("Unverified", 0, null);
        var structured = SolveResultParser.Parse(text);
        if (structured is null)
            return new("Rejected", 0, "INVALID_SOLVE_STRUCTURE");
        var checks = 0;
        // Only the first 200 lines count. Lines that don't match or don't evaluate are skipped,
        // and any line that evaluates to a different result rejects everything, e.g. "12 * 3 =
        // 35".
        foreach (var line in structured.Solution.Split('\n').Take(200))
        {
            var match = Equation.Match(line);
            if (!match.Success || !TryCalculate(match.Groups["expression"].Value, out var computed))
                continue;
            var literal = match.Groups["number"].Value;
            if (!Close(computed, Parse(literal), literal))
                return new("Rejected", checks, "ARITHMETIC_MISMATCH");
            checks++;
        }
        var final = NumericAnswer.Match(structured.Answer);
        if (final.Success)
        {
            // Bare-expression problem: "2+3*4" with answer "14" is Verified with checks + 1, while
            // "14 кг" only gives PartiallyVerified.
            var simple = SimpleProblem.Match(problem);
            if (simple.Success && TryCalculate(simple.Groups["expression"].Value, out var simpleValue))
            {
                if (!Close(simpleValue, Parse(final.Groups["number"].Value), final.Groups["number"].Value))
                    return new("Rejected", checks, "FINAL_ANSWER_MISMATCH");
                return new(final.Groups["unit"].Success ? "PartiallyVerified" : "Verified", checks + 1, null);
            }
            // Speed problem: a non-speed unit is rejected and a speed unit is compared, while a
            // missing or unknown unit leaves the answer unjudged.
            if (TryVelocity(problem, out var meters))
            {
                var unit = Unit(final.Groups["unit"].Value);
                if (unit.HasValue && unit.GetValueOrDefault().Base != "Speed") return new("Rejected", checks, "UNIT_MISMATCH");
                if (unit.HasValue)
                {
                    // meters is the speed in m/s: 3 км in 2 минуты gives 3000/120 = 25, and 25 /
                    // (1000/3600) = 90, so "90 км/ч" passes.
                    if (!Close(meters / unit.GetValueOrDefault().Factor, Parse(final.Groups["number"].Value), final.Groups["number"].Value))
                        return new("Rejected", checks, "FINAL_ANSWER_MISMATCH");
                    return new("Verified", checks + 2, null);
                }
            }
        }
        return new(checks > 0 ? "PartiallyVerified" : "Unverified", checks, null);
    }

    private static bool TryVelocity(string problem, out decimal speed)
    {
        speed = 0; var matches = Quantities.Matches(problem);
        // Needs a speed word, exactly two quantities and two numbers, with length first and time
        // second; "за 2 минуты 3 км" fails on order.
        if (!VelocityQuestion.IsMatch(problem) || matches.Count != 2 || AnyNumber.Matches(problem).Count != 2) return false;
        var first = Unit(matches[0].Groups["unit"].Value); var second = Unit(matches[1].Groups["unit"].Value);
        if (first is null || first.GetValueOrDefault().Base != "Length" || second is null || second.GetValueOrDefault().Base != "Time") return false;
        // A zero time returns false instead of dividing by zero.
        var seconds = Parse(matches[1].Groups["number"].Value) * second.GetValueOrDefault().Factor; if (seconds <= 0) return false;
        speed = Parse(matches[0].Groups["number"].Value) * first.GetValueOrDefault().Factor / seconds; return true;
    }

    /// <summary>
    /// Lower-cases a unit and returns its dimension and its factor into metres, seconds or m/s;
    /// empty or unknown text gives null.
    /// </summary>
    private static (string Base, decimal Factor)? Unit(string value) => value.ToLowerInvariant() switch
    {
        "метр" or "метра" or "метров" or "м" => ("Length", 1m),
        "км" or "километр" or "километра" or "километров" => ("Length", 1000m),
        "секунд" or "секунда" or "секунды" or "с" => ("Time", 1m),
        "минут" or "минута" or "минуты" => ("Time", 60m),
        "часа" or "часов" or "час" => ("Time", 3600m),
        "м/с" or "m/s" => ("Speed", 1m),
        "км/ч" or "km/h" => ("Speed", 1000m / 3600m),
        "кг" or "kg" => ("Mass", 1m),
        _ => null
    };
    private static decimal Parse(string value) => decimal.Parse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture);
    /// <summary>
    /// Tolerance is half a unit in the literal's last decimal place, and at least 1e-8: "36" allows
    /// ±0.5, "3.14" allows ±0.005.
    /// </summary>
    private static bool Close(decimal expected, decimal actual, string literal)
    {
        var comma = Math.Max(literal.IndexOf('.'), literal.IndexOf(','));
        var places = comma < 0 ? 0 : literal.Length - comma - 1;
        var unit = 0.5m;
        for (var i = 0; i < places; i++) unit /= 10;
        return Math.Abs(expected - actual) <= Math.Max(0.00000001m, unit);
    }
    /// <summary>
    /// A bad length, malformed text, overflow or division by zero gives false with value 0; other
    /// exceptions propagate.
    /// </summary>
    public static bool TryCalculate(string expression, out decimal value)
    {
        value = 0;
        if (expression.Length is < 1 or > 128)
            return false;
        try
        {
            value = new Calculator(expression).Calculate();
            return true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or DivideByZeroException)
        {
            return false;
        }
    }
    /// <summary>
    /// Sum handles + and -, Product handles * and /, Unary handles signs, and Power handles
    /// numbers, brackets and ^, so "-2^2" is -4.
    /// </summary>
    private sealed class Calculator
    {
        private readonly string _text;
        private int _position;
        private int _depth;
        private int _steps;
        /// <summary>
        /// Unicode operators become ASCII and commas become decimal points, so "1,5 × 2" is 3.
        /// </summary>
        public Calculator(string expression) => _text = expression.Replace('×', '*').Replace('÷', '/').Replace('−', '-').Replace('–', '-').Replace(',', '.');
        public decimal Calculate()
        {
            var result = Sum(); Skip();
            // Unconsumed text, or a result over 10^21 in magnitude, counts as malformed.
            if (_position != _text.Length || Math.Abs(result) > 1_000_000_000_000_000_000m) throw new FormatException();
            return result;
        }
        private void Skip() { while (_position < _text.Length && char.IsWhiteSpace(_text[_position])) _position++; }
        private bool Take(char c) { Skip(); if (_position < _text.Length && _text[_position] == c) { _position++; return true; } return false; }
        private decimal Sum()
        {
            var value = Product();
            while (true)
            {
                if (Take('+')) value += Product();
                else if (Take('-')) value -= Product();
                else return value;
            }
        }
        private decimal Product()
        {
            var value = Unary();
            while (true)
            {
                if (Take('*')) value *= Unary();
                else if (Take('/')) value /= Unary();
                else return value;
            }
        }
        private decimal Unary()
        {
            // Each Unary call costs a step (max 64) and adds a nesting level (max 16), which
            // allows at most 15 nested brackets; finally restores _depth on unwind.
            if (++_steps > 64 || ++_depth > 16) throw new FormatException();
            try
            {
                if (Take('+')) return Unary();
                if (Take('-')) return -Unary();
                return Power();
            }
            finally { _depth--; }
        }
        private decimal Power()
        {
            decimal value;
            if (Take('('))
            {
                value = Sum();
                if (!Take(')')) throw new FormatException();
            }
            else
            {
                Skip();
                var start = _position;
                while (_position < _text.Length && (char.IsAsciiDigit(_text[_position]) || _text[_position] == '.')) _position++;
                if (start == _position) throw new FormatException();
                value = decimal.Parse(_text[start.._position], CultureInfo.InvariantCulture);
            }
            if (!Take('^')) return value;
            var exp = Unary();
            // Exponents must be whole and within ±10; 2^3^2 nests to 2^9 = 512, and 0^-1 ends in
            // DivideByZeroException.
            if (exp != decimal.Truncate(exp) || Math.Abs(exp) > 10) throw new FormatException();
            decimal result = 1;
            for (var i = 0; i < Math.Abs(exp); i++) result *= value;
            return exp < 0 ? 1 / result : result;
        }
    }
}
