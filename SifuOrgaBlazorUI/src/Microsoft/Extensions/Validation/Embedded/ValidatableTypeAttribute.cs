/*
 * Empty marker attribute; its mere presence on a class is its only signal.
 */
using System;
namespace Microsoft.Extensions.Validation.Embedded
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class)]
    internal sealed class ValidatableTypeAttribute : global::System.Attribute
    {
        public ValidatableTypeAttribute()
        {
        }
    }
}
