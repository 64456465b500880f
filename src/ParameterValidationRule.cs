using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace DatabaseEditor
{
    /// <summary>
    /// Validates an edited row of the parameter grid with Parameter.Validate.
    /// </summary>
    public class ParameterValidationRule : ValidationRule
    {
        /// <summary>
        /// Runs once the edit is written to the parameter, so that Validate sees the new value.
        /// </summary>
        public ParameterValidationRule()
            : base(ValidationStep.UpdatedValue, false)
        {
        }

        /// <summary>
        /// value is the row's BindingGroup; its item is the Parameter. The error is Validate's
        /// message.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            BindingGroup group = value as BindingGroup;
            if (group == null || group.Items.Count == 0)
            {
                return ValidationResult.ValidResult;
            }

            Parameter param = group.Items[0] as Parameter;
            if (param == null || param.Validate(out string message))
            {
                return ValidationResult.ValidResult;
            }

            return new ValidationResult(false, message);
        }
    }
}
