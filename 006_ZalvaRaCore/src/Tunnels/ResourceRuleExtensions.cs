using FluentValidation;
using ZalvaRa.Core.Resources;

namespace ZalvaRa.Core.Tunnels;

/// <summary>
/// Reports a rule's failure through a resource key.
/// </summary>
public static class ResourceRuleExtensions
{
    /// <summary>
    /// Sets the failure's error code to <paramref name="key"/> and its message to the key's text,
    /// formatted with <paramref name="arguments"/> in the culture current when the rule fails.
    /// </summary>
    public static IRuleBuilderOptions<T, TProperty> WithResource<T, TProperty>(
        this IRuleBuilderOptions<T, TProperty> rule, string key, params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentException.ThrowIfNullOrEmpty(key);
        return rule.WithErrorCode(key).WithMessage(_ => LocalizedMessages.Format(key, arguments));
    }
}
