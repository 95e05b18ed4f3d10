using System.ComponentModel.DataAnnotations;

namespace ZalleVo.Feeds;

/// <summary>
/// Represents the result of validation with support for property-specific errors.
/// </summary>
public sealed class ValidationResult {
    /// <summary>
    /// Keys compare ordinally, so "Name" and "name" are separate entries. Every key holds at least
    /// one message, because AddError creates a list and adds to it in one step; HasErrors relies on
    /// this.
    /// </summary>
    private readonly Dictionary<string, List<string>> _errors = new(StringComparer.Ordinal);

    /// <summary>Gets a successful validation result.</summary>
    public static ValidationResult Success => new();

    /// <summary>Gets a value indicating whether validation produced errors.</summary>
    public bool HasErrors => _errors.Count > 0;

    /// <summary>Gets all property names that have validation errors.</summary>
    public IEnumerable<string> PropertyNames => _errors.Keys;

    /// <summary>Gets all validation errors regardless of property.</summary>
    public IReadOnlyList<string> AllErrors =>
        _errors.Values.SelectMany(e => e).ToList();

    /// <summary>
    /// Gets validation errors for a specific property.
    /// Returns all errors for the property; nested/dotted names are treated as literal string keys.
    /// </summary>
    public IEnumerable<string> GetErrors(string? propertyName) {
        // A null name maps to the empty key, where scalar-level errors are stored.
        string name = propertyName ?? string.Empty;
        // Never returns null; an unknown property yields an empty list.
        return _errors.TryGetValue(name, out var list) ? list : new List<string>();
    }

    /// <summary>Adds an error for a specific property.</summary>
    public ValidationResult AddError(string propertyName, string error) {
        string key = propertyName ?? string.Empty;
        if (!_errors.TryGetValue(key, out var list)) {
            list = [];
            _errors[key] = list;
        }
        list.Add(error);
        return this;
    }

    /// <summary>Adds multiple errors for a specific property.</summary>
    public ValidationResult AddErrors(string propertyName, IEnumerable<string> errors) {
        // An empty sequence adds no key, so HasErrors stays false.
        foreach (var e in errors) {
            AddError(propertyName, e);
        }
        return this;
    }

    /// <summary>Adds an error without specifying a property (scalar-level error).</summary>
    public ValidationResult AddError(string error) => AddError(string.Empty, error);

    /// <summary>Creates a failed validation result with a single error for a property.</summary>
    public static ValidationResult Error(string propertyName, string error)
        => new ValidationResult().AddError(propertyName, error);

    /// <summary>Creates a failed validation result with a single error without property association.</summary>
    public static ValidationResult Error(string error)
        => new ValidationResult().AddError(error);

    /// <summary>
    /// Creates a failed result from a dictionary of property errors.
    /// </summary>
    /// <param name="errors">Dictionary mapping property names to error messages</param>
    public static ValidationResult FromDictionary(IDictionary<string, IEnumerable<string>> errors) {
        // Properties with empty error sequences add nothing, so the result can have no errors.
        var result = new ValidationResult();
        foreach (var (propertyName, propertyErrors) in errors) {
            result.AddErrors(propertyName, propertyErrors);
        }
        return result;
    }

    /// <summary>
    /// Creates a failed result from a list of scalar error strings.
    /// </summary>
    public static ValidationResult FromErrors(IEnumerable<string>? errors) {
        // Materialized once, so a lazy sequence is enumerated only a single time. Null or empty
        // input gives Success.
        var list = errors?.ToList();
        if (list == null || list.Count == 0)
            return Success;

        var result = new ValidationResult();
        result.AddErrors(string.Empty, list);
        return result;
    }

    /// <summary>
    /// Converts <see cref="System.ComponentModel.DataAnnotations.ValidationResult"/> instances
    /// into a <see cref="ValidationResult"/>, preserving member-level errors where specified.
    /// </summary>
    public static ValidationResult FromDataAnnotations(IEnumerable<System.ComponentModel.DataAnnotations.ValidationResult> results) {
        ArgumentNullException.ThrowIfNull(results);

        var validationResult = new ValidationResult();

        foreach (var vr in results) {
            // Null entries and the DataAnnotations Success sentinel carry no error.
            if (vr == null || ReferenceEquals(vr, System.ComponentModel.DataAnnotations.ValidationResult.Success))
                continue;

            var error = vr.ErrorMessage ?? "Validation failed";
            var members = vr.MemberNames?.ToList();
            if (members == null || members.Count == 0) {
                // Scalar-level error
                validationResult.AddError(string.Empty, error);
            }
            else {
                // A message naming several members is stored under each one. For example, one
                // result naming A and B gives AllErrors two entries.
                foreach (var member in members) {
                    validationResult.AddError(member ?? string.Empty, error);
                }
            }
        }

        // Success is a new instance on every read, so callers can add to it without affecting
        // other results.
        return validationResult.HasErrors
            ? validationResult
            : Success;
    }

    /// <summary>
    /// Convenience overload for a single <see cref="System.ComponentModel.DataAnnotations.ValidationResult"/>.
    /// </summary>
    public static ValidationResult FromDataAnnotations(System.ComponentModel.DataAnnotations.ValidationResult? result) {
        if (result == null || ReferenceEquals(result, System.ComponentModel.DataAnnotations.ValidationResult.Success))
            return Success;

        return FromDataAnnotations(new[] { result });
    }

    /// <summary>
    /// Converts this result into standard .NET data-annotation-style <see cref="System.ComponentModel.DataAnnotations.ValidationResult"/> instances.
    /// </summary>
    public IReadOnlyList<System.ComponentModel.DataAnnotations.ValidationResult> ToDataAnnotations() {
        if (!HasErrors)
            return Array.Empty<System.ComponentModel.DataAnnotations.ValidationResult>();

        var output = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        foreach (var (propertyName, errors) in _errors) {
            // The empty key maps to no member names. Each stored message becomes its own result,
            // so a message stored under two members comes back as two results.
            var memberNames = string.IsNullOrEmpty(propertyName) ? Array.Empty<string>() : [propertyName];
            foreach (var error in errors) {
                output.Add(new System.ComponentModel.DataAnnotations.ValidationResult(error, memberNames));
            }
        }
        return output;
    }

    /// <summary>Merges another validation result into this one.</summary>
    public ValidationResult Merge(ValidationResult other) {
        // Appends the other result's messages to this one; the other result is not changed.
        foreach (var (propertyName, errors) in other._errors) {
            AddErrors(propertyName, errors);
        }
        return this;
    }

    /// <summary>
    /// Exposes the internal error dictionary.
    /// Consumers should use GetErrors() instead.
    /// </summary>
    internal IReadOnlyDictionary<string, List<string>> ErrorsDictionary => _errors;

    /// <summary>Implicit conversion from array of error strings.</summary>
    public static implicit operator ValidationResult(string[] errors)
        => FromErrors(errors);

    /// <summary>Implicit conversion from list of error strings.</summary>
    public static implicit operator ValidationResult(List<string> errors)
        => FromErrors(errors);
}
