/*
 * Converts between a workflow designer's argument model item and the expression activity it holds,
 * for WPF data binding. Convert reads the "Expression" property of an argument ModelItem, rewrites
 * XML expression text in indented form and returns that expression's model value. ConvertBack
 * wraps an expression activity ModelItem in a new Argument whose direction comes from the
 * converter parameter, rewriting XML text onto one line. Both methods write any exception to the
 * trace and rethrow it.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Diagnostics;
using System.Windows.Data;
using System.Activities.Presentation.Model;
using System.Activities;

namespace WelvaLix.MessageMediationActivityLibrary.Converters
{
    [ValueConversion(typeof(XElement), typeof(string))]
    public class XmlArgumentToExpressionConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object result = null;
            try
            {
                if (value != null)
                {

                    var item = value as ModelItem;
                    if (item != null && item.Properties["Expression"] != null && item.Properties["Expression"].Value != null)
                    {
                        // The value is dynamic so ExpressionText is resolved at runtime; an
                        // expression type without that property throws here, and the catch
                        // rethrows it.
                        dynamic expression = item.Properties["Expression"].ComputedValue;

                        // Only text whose trimmed form starts with "<" is treated as XML;
                        // malformed markup makes XDocument.Parse throw.
                        if (expression != null && string.IsNullOrEmpty(expression.ExpressionText) == false && expression.ExpressionText.Trim().StartsWith("<"))
                        {
                            // Without DisableFormatting the output is indented, so "<a><b/></a>"
                            // comes back on several lines; the text is written into the expression
                            // object itself.
                            expression.ExpressionText = XDocument.Parse(expression.ExpressionText).ToString(SaveOptions.OmitDuplicateNamespaces);
                        }
                        // Result stays null when the item is not a ModelItem or has no expression
                        // value.
                        result = item.Properties["Expression"].Value;
                    }
                }
                else
                {
                    Trace.WriteLine("Convert: value is null");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                throw;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Argument result = null;

            ArgumentDirection direction = ArgumentDirection.In;

            // The parameter must name an ArgumentDirection member, such as "Out" or "InOut";
            // Enum.Parse is case-sensitive and throws on unknown names.
            var argumentDirection = parameter as string;
            if (string.IsNullOrEmpty(argumentDirection) == false)
            {
                direction = (ArgumentDirection)Enum.Parse(typeof(ArgumentDirection), argumentDirection);
            }

            Activity activity = null;
            var modelItem = value as ModelItem;
            if (modelItem != null && typeof(Activity).IsAssignableFrom(modelItem.ItemType))
            {
                activity = modelItem.GetCurrentValue() as Activity;
            }
            ActivityWithResult inArgumentActivity = activity as ActivityWithResult;
            // Values that are not activities with a result type produce a null argument.
            if (activity != null && inArgumentActivity != null)
            {
                #region Determine the type of the new expression, for use in the creation of the Argument

                // For Out or InOut with a ResultType of Location<int>, the argument type becomes
                // int.
                Type expressionType;
                // if no direction has been supplied, default to using the Activities ResultType property
                if (direction == ArgumentDirection.In)
                {
                    expressionType = inArgumentActivity.ResultType;
                }
                // if the returned ResultType is a generic type,
                else if (inArgumentActivity.ResultType.IsGenericType)
                {
                    // get the first argument. This is the object type required when the direction is
                    // out or in/out
                    expressionType = inArgumentActivity.ResultType.GetGenericArguments()[0];
                }
                else
                {
                    // else just use this type
                    expressionType = inArgumentActivity.ResultType;
                }
                #endregion

                try
                {
                    dynamic expressionActivity = activity;
                    if (string.IsNullOrEmpty(expressionActivity.ExpressionText) == false && expressionActivity.ExpressionText.Trim().StartsWith("<"))
                    {
                        // DisableFormatting collapses the XML onto one line, the reverse of the
                        // indenting done in Convert.
                        expressionActivity.ExpressionText = XDocument.Parse(expressionActivity.ExpressionText).ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);
                    }
                    // Creates the In, Out or InOut argument class matching the direction, typed by
                    // expressionType.
                    result = Argument.Create(expressionType, direction);
                    // set the type of the argument to whatever is the return type from the expression
                    result.Expression = inArgumentActivity;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                    throw;
                }
            }

            return result;
        }

        #endregion

    }
}
