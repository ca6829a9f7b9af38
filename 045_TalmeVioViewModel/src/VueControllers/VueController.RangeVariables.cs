/*
 * Builds a typed IVariable<T> from a dynamic JSON object, picking the branch by comparing the
 * requested T against each supported variable interface. In every branch that has one, a
 * "range.address" property is checked first: a range view model built on the controller's dhl
 * field validates the typed address and supplies the variable. Otherwise a literal "value"
 * property becomes a constant variable of the matching type. An unsupported T, or JSON with
 * neither property, falls through to default(T).
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class VueController
    {
        /// <summary>
        /// Generic T cannot be switched on directly, so each branch compares typeof(T) and
        /// double-casts through object, because the concrete class is not statically known to be T.
        /// The range member is read before value is checked, so callers should pass objects that
        /// carry a range member.
        /// </summary>
        protected T GetRangeVariableFromJson<T>(dynamic rangevariable)
        {
            if (typeof(T) == typeof(IVariable<int>))
            {
                // Address takes precedence: if both address and value are present, the value is
                // ignored.
                if (HasProperty(rangevariable.range, "address"))
                {
                    // The view model is seeded with a placeholder variable of the target type;
                    // CheckTypedAddress processes the address text and GetVariable returns the
                    // variable the model ends up holding.
                    IntRangeViewModel atvm = new IntRangeViewModel(dhl, new IntVariable(0), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address);
                    return (T)(object)atvm.GetVariable();
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    // A literal value produces a fixed variable that is not tied to any range.
                    return (T)(object)new IntVariable((int)rangevariable.value);
                }
            }
            else if (typeof(T) == typeof(IVariable<double>))
            {
                if (HasProperty(rangevariable.range, "address"))
                {
                    DoubleRangeViewModel atvm = new DoubleRangeViewModel(dhl, new DoubleVariable(0), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address);
                    return (T)(object)atvm.GetVariable();
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    return (T)(object)new DoubleVariable((double)rangevariable.value);
                }
            }
            else if (typeof(T) == typeof(IVariable<bool>))
            {
                if (HasProperty(rangevariable.range, "address"))
                {
                    BoolRangeViewModel atvm = new BoolRangeViewModel(dhl, new BoolVariable(false), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address);
                    return (T)(object)atvm.GetVariable();
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    return (T)(object)new BoolVariable((bool)rangevariable.value);
                }
            }
            else if (typeof(T) == typeof(IVariable<string>))
            {
                if (HasProperty(rangevariable.range, "address"))
                {
                    StringRangeViewModel atvm = new StringRangeViewModel(dhl, new StringVariable(), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address);
                    return (T)(object)atvm.GetVariable();
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    return (T)(object)new StringVariable((string)rangevariable.value);
                }
            }
            else if (typeof(T) == typeof(IVariable<string[]>))
            {
                if (HasProperty(rangevariable.range, "address"))
                {

                    // The string array case reuses the string range view model and only differs in
                    // how the resolved variable is wrapped.
                    StringRangeViewModel atvm = new StringRangeViewModel(dhl, new StringArrayVariable(), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address); IVariable<string> resolvedVariable = atvm.GetVariable();
                    // A range-backed result is rewrapped over the same Range so the whole range
                    // can be read as an array; a plain result becomes a one-element array, e.g.
                    // "abc" gives ["abc"].
                    if (resolvedVariable is IRangeVariable linkedRange)
                        return (T)(object)new StringRangeVariableArray(((IRangeContainer)linkedRange).Range);
                    else
                        return (T)(object)new StringArrayVariable(new string[] { resolvedVariable.Value });
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    // ToObject converts the JSON array element by element, e.g. ["a","b"] gives a
                    // two-element string[].
                    return (T)(object)new StringArrayVariable((string[])rangevariable.value.ToObject<string[]>());
                }
            }
            else if (typeof(T) == typeof(IVariable<SortingDirection>))
            {
                if (HasProperty(rangevariable.range, "address"))
                {
                    // For enum-typed variables the base RangeViewModel is used, and its Range, not
                    // GetVariable, is wrapped in a type-specific range variable.
                    RangeViewModel atvm = new RangeViewModel(dhl, new SortingDirectionVariable(SortingDirection.Ascending), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address);
                    return (T)(object)new SortingDirectionRangeVariable(atvm.Range);
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    // The JSON value is cast straight to the enum, so it is expected to hold the
                    // enum's underlying number.
                    return (T)(object)new SortingDirectionVariable((SortingDirection)rangevariable.value);
                }
            }
            else if (typeof(T) == typeof(IVariable<ComparisonOperators>))
            {
                if (HasProperty(rangevariable.range, "address"))
                {
                    RangeViewModel atvm = new RangeViewModel(dhl, new ComparisonOperatorVariable(ComparisonOperators.EqualTo), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address);
                    return (T)(object)new ComparisonOperatorRangeVariable(atvm.Range);
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    return (T)(object)new ComparisonOperatorVariable((ComparisonOperators)rangevariable.value);
                }
            }
            else if (typeof(T) == typeof(IVariable<SearchStringTypes>))
            {
                if (HasProperty(rangevariable.range, "address"))
                {
                    RangeViewModel atvm = new RangeViewModel(dhl, new SearchStringTypeVariable(SearchStringTypes.Exact), true);
                    atvm.CheckTypedAddress((string)rangevariable.range.address);
                    return (T)(object)new SearchStringTypeRangeVariable(atvm.Range);
                }
                else if (HasProperty(rangevariable, "value"))
                {
                    return (T)(object)new SearchStringTypeVariable((SearchStringTypes)rangevariable.value);
                }
            }
            else if (typeof(T) == typeof(IVariable<CaseSensitivities>))
            {
                // Case sensitivity supports only a literal value; JSON with only an address falls
                // through to default.
                if (HasProperty(rangevariable, "value"))
                {
                    return (T)(object)new CaseSensitivityVariable((CaseSensitivities)rangevariable.value);
                }
            }
            // For these interface types default(T) is null, so callers must handle a null result.
            return default(T);
        }
    }
}
