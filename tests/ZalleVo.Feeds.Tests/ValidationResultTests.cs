/*
 * Checks ValidationResult errors, keyed by property or unkeyed, and merging of results. Also
 * checks conversion to and from DataAnnotations results, and implicit conversion from string
 * collections.
 */
namespace ZalleVo.Feeds.Tests;

public class ValidationResultTests
{
    [Fact]
    public void Errors_ArePerPropertyOrScalar_AndMergeFromEverySource()
    {
        // Merge keeps the errors of all three results, and AllErrors lists them in merge order.
        var result = ValidationResult.Error("Name", "required")
            .Merge(ValidationResult.FromDictionary(new Dictionary<string, IEnumerable<string>> { ["Age"] = ["too low"] }))
            .Merge(ValidationResult.Error("bad"));

        Assert.Equal(["required"], result.GetErrors("Name"));
        // Unkeyed errors are read with a null property name.
        Assert.Equal(["bad"], result.GetErrors(null));
        Assert.Equal(["required", "too low", "bad"], result.AllErrors);
        Assert.Empty(result.GetErrors("Other"));
    }

    [Fact]
    public void DataAnnotations_RoundTripMembersAndScalarErrors()
    {
        var result = ValidationResult.Error("Age", "too low").Merge(ValidationResult.Error("bad"));

        var annotations = result.ToDataAnnotations();
        Assert.Equal(["Age"], annotations[0].MemberNames);
        Assert.Empty(annotations[1].MemberNames);

        // In the round trip, member errors keep their member name. An error without members comes
        // back unkeyed and is read here with an empty name.
        var back = ValidationResult.FromDataAnnotations(annotations);
        Assert.Equal(["too low"], back.GetErrors("Age"));
        Assert.Equal(["bad"], back.GetErrors(""));
        Assert.False(ValidationResult.FromDataAnnotations(System.ComponentModel.DataAnnotations.ValidationResult.Success).HasErrors);
    }

    [Fact]
    public void ImplicitConversions_MakeScalarErrors_AndEmptyIsSuccess()
    {
        // String collections convert to unkeyed errors, and an empty one is success.
        ValidationResult fromArray = new[] { "a", "b" };
        ValidationResult fromList = new List<string>();

        Assert.Equal(["a", "b"], fromArray.GetErrors(""));
        Assert.False(fromList.HasErrors);
        fromList.AddError("changed");
        // FromErrors(null) gives no errors.
        Assert.Empty(ValidationResult.FromErrors(null).AllErrors);
    }
}
