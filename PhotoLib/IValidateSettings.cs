/*
 * Validation contract for settings; both methods return success and pass an error message back
 * through a ref parameter, beside a parameterless Boolean delegate.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PhotoLib
{
    public delegate Boolean ConditionHandler();

    public interface IValidateSettings
    {
        bool Validate(BindingGroup bg, ref string errorMessage);
        bool ValidateUntouched(ref string errorMessage);
    }
}
