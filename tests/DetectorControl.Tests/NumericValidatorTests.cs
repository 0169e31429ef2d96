/*
 * Checks which (text, value) pairs NumericValidator emits for typed texts, with and without a
 * coercing rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Subjects;
using Xunit;

namespace DetectorControl.Tests
{
    public class NumericValidatorTests
    {
        /// <summary>Feeds the texts one after another, as the text box does, and collects the pairs.</summary>
        private static List<(string, double)> Validate(
            bool emptyStringAcceptable,
            Func<double, (double, bool)> coerceLogic,
            params string[] texts)
        {
            var box = new Subject<string>();
            var results = new List<(string, double)>();
            // The subscription is made before any text is fed, because a Subject does not replay
            // earlier values.
            new NumericValidator(box, NumberStyles.Number, emptyStringAcceptable, coerceLogic)
                .ValidValues
                .Subscribe(results.Add);
            foreach (var text in texts)
                box.OnNext(text);
            return results;
        }

        [Fact]
        public void InvalidTextKeepsTheLastValidPairAndEmptyTextGivesZero()
        {
            // "25a" repeats ("25", 25). An empty text gives ("", 0) when empty text is acceptable,
            // and ("0", 0) when it is not.
            Assert.Equal(
                new List<(string, double)> { ("25", 25), ("25", 25), ("", 0), ("30", 30) },
                Validate(true, null, "25", "25a", "", "30"));
            Assert.Equal(
                new List<(string, double)> { ("25", 25), ("0", 0) },
                Validate(false, null, "25", ""));
        }

        [Fact]
        public void ACoercingRuleReplacesTheTextWithTheCoercedNumber()
        {
            // 0.5 is coerced to 1 and its text becomes "1"; 7 passes the rule unchanged.
            Assert.Equal(
                new List<(string, double)> { ("1", 1), ("7", 7) },
                Validate(true, value => value < 1 ? (1, true) : (value, false), "0.5", "7"));
        }
    }
}
