/*
 * Turns a stream of text-box strings into (text, number) pairs that keep only the last acceptable
 * input, and wires a WPF TextBox to that stream in both directions. The validator parses each
 * string with the given NumberStyles and invariant culture and may pass the number through a
 * coercion function. It remembers the last valid text and value in captured locals, which every
 * subscriber of ValidValues shares. BindTextBoxNumeric feeds TextChanged events into the
 * validator, writes each result back into the box and to a setter, and also pushes values from a
 * getter observable into the box.
 */
using System;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;

namespace DetectorControl
{
    class NumericValidator
    {
        public IObservable<(string, double)> ValidValues { get; }

        public NumericValidator(IObservable<string> observableString, NumberStyles style, bool emptyStringAcceptable = true, Func<double, (double coercedValue, bool coercive)> coerceLogic = null)
        {
            // With no coercion logic, every number passes unchanged and is never marked as
            // coerced.
            coerceLogic ??= value => (value, false);
            // The starting state is the coerced value of zero. Its text is empty when an empty box
            // is allowed; otherwise it is that number in invariant form.
            double validValue = coerceLogic(0).coercedValue;
            string validString = emptyStringAcceptable ? string.Empty : validValue.ToString(CultureInfo.InvariantCulture);
            ValidValues = observableString.Select(str =>
            {
                // TryParse writes into a local, so a failed parse keeps the last valid number.
                if (double.TryParse(str, style, CultureInfo.InvariantCulture, out double parsedValue)) // Was TextBox value a valid number?
                {
                    validValue = parsedValue;
                    (double coercedValue, bool coercive) logicResult = coerceLogic(validValue);
                    // When coercion changed the value, the box text is replaced by the coerced
                    // number. For example, a coercer that clamps at 100 turns "250" into ("100",
                    // 100).
                    if (logicResult.coercive)
                    {
                        validValue = logicResult.coercedValue; 
                        validString = logicResult.coercedValue.ToString(CultureInfo.InvariantCulture); // Save valid number TextBox value.
                    }
                    else
                    {
                        // An accepted number keeps the exact text typed, so "1.50" stays "1.50"
                        // instead of becoming "1.5".
                        validString = str;
                    }
                }
                else if (str == string.Empty)
                {
                    validValue = coerceLogic(0).coercedValue; // TextBox is empty. Set result to 0.
                    validString = emptyStringAcceptable ? string.Empty : validValue.ToString(CultureInfo.InvariantCulture);
                }
                // Text that is neither a number nor empty, such as "1a", leaves both locals
                // untouched, so the previous valid pair is emitted again and then written back
                // into the box.
                return (validString, validValue);
            });
        }

        public static IDisposable BindTextBoxNumeric(TextBox box, IObservable<(string, double)> getter, Action<(string, double)> setter, NumberStyles style, bool emptyStringAcceptable = true, Func<double, (double coercedValue, bool coercive)> coerceLogic = null)
        {
            CompositeDisposable subscriptions = new CompositeDisposable();
            var validator = new NumericValidator
            (
                Observable.FromEventPattern<TextChangedEventHandler, TextChangedEventArgs>
                (
                    handler => box.TextChanged += handler,
                    handler => box.TextChanged -= handler
                ).Select(_ => box.Text),
                style,
                emptyStringAcceptable,
                coerceLogic
            );

            void SetLeftText((string, double) value)
            {
                // A null text is skipped, so the box keeps whatever it shows.
                if (value.Item1 == null) return;
                box.Text = value.Item1;
                // After the text is replaced, the caret moves to the end with nothing selected.
                box.SelectionStart = value.Item1.Length;
                box.SelectionLength = 0;
            }

            void SetLeftBoth((string, double) value)
            {
                SetLeftText(value);
                setter(value);
            }

            // Validated input goes both into the box and to the setter, while values from the
            // getter only update the box, so a model change is not echoed back through the setter.
            // Both subscriptions end when the returned CompositeDisposable is disposed.
            validator.ValidValues.Subscribe(SetLeftBoth).DisposeWith(subscriptions);
            getter.Subscribe(SetLeftText).DisposeWith(subscriptions);
            return subscriptions;
        }
    }
}
