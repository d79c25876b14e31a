/*
 * A data-annotation check where null passes and any other value is widened to a long before it is
 * compared with the int minimum.
 */
using System.ComponentModel.DataAnnotations;

namespace SmartLibrary.Attributes
{
    /// <summary>
    /// Validates that a number is at least the minimum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class MinValueAttribute : ValidationAttribute
    {
        private readonly int minValue;

        public MinValueAttribute(int minValue) : base("{0} en az {1} olmalıdır!")
        {
            this.minValue = minValue;
        }

        /// <summary>
        /// Convert.ToInt64 rounds a fraction first, so 4.6 becomes 5 and passes a minimum of 5,
        /// while text that is not a number throws.
        /// </summary>
        public override bool IsValid(object value) => value is null || Convert.ToInt64(value) >= minValue;

        /// <summary>
        /// The base message takes the member name as {0} and the minimum as {1}.
        /// </summary>
        public override string FormatErrorMessage(string name) => string.Format(ErrorMessageString, name, minValue);
    }
}
