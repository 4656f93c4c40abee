/*
 * Validation attribute that rejects string values containing certain HTML tags or any inline
 * event-handler assignment, and reports success for everything else.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    // Regex to catch dangerous HTML tags and event handlers
    public class NoScriptTagAttribute : ValidationAttribute
    {
        private static readonly Regex DangerousHtmlRegex = new Regex(
            @"<\s*(script|iframe|object|embed|form|input|img|link|style|base|meta)[^>]*>|on\w+\s*=",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Null and non-string values pass; a match anywhere fails regardless of case, e.g.
            // "<IMG src=x>" or "onclick =".
            if (value is string stringValue && DangerousHtmlRegex.IsMatch(stringValue))
            {
                return new ValidationResult($"{validationContext.DisplayName} contains potentially unsafe HTML.");
            }
            return ValidationResult.Success;
        }
    }
}
