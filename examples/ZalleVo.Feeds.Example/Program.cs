/*
 * Walks through the feed library in order: an asynchronous feed awaited and refreshed, two value
 * feeds combined, list operators following edits to a source list, and an editable state validated
 * before saving.
 */
using ZalleVo.Feeds;

// A feed with an asynchronous loader, awaited, then refreshed
var loads = 0;
var greeting = Feed<string>.Create(async ct =>
{
    await Task.Delay(50, ct);
    return $"Hello #{++loads}";
});
// The interpolation reads State before awaiting, so it shows the state while the loader is still
// pending.
Console.WriteLine($"Feed: {greeting.State}, then {await greeting}");
await greeting.RefreshAsync();
Console.WriteLine($"Refreshed: {greeting.Value} ({greeting.State})");

// Two feeds combined
var price = Feed<decimal>.FromValue(2.5m);
var quantity = Feed<int>.FromValue(4);
var total = price.CombineWith(quantity, (p, q) => p * q);
// With the starting values the combining function gives 2.5 × 4 = 10.
Console.WriteLine($"Total: {total.Value}");
quantity.UpdateValue(10);
Console.WriteLine($"Total after quantity 10: {total.Value}");

// A list feed with operators that follow its edits
var numbers = ListFeed<int>.FromItems([7, 2, 9, 4]);
var evens = numbers.Where(n => n % 2 == 0);
var sorted = numbers.OrderBy(n => n);
var sum = numbers.Aggregate(items => items.Sum());
void PrintList(string step) =>
    Console.WriteLine($"{step}: evens [{string.Join(", ", evens.Value)}], sorted [{string.Join(", ", sorted.Value)}], sum {sum.Value}");
PrintList("List");
// The list becomes [6, 7, 2, 9, 4]; RemoveAt(2) then drops the 2, leaving [6, 7, 9, 4] with sum
// 26.
numbers.Insert(0, 6);
PrintList("After Insert(0, 6)");
numbers.RemoveAt(2);
PrintList("After RemoveAt(2)");

// An editable state with validation and save
var name = State<string>.Create(
    async ct =>
    {
        await Task.Delay(50, ct);
        return "Ada";
    },
    async (value, ct) =>
    {
        await Task.Delay(10, ct);
        Console.WriteLine($"Saved '{value}'");
    },
    value => string.IsNullOrWhiteSpace(value) ? ValidationResult.Error("Name is required") : ValidationResult.Success);
Console.WriteLine($"State: {await name.Feed}");
// An empty string fails the validator with "Name is required", and the catch below handles
// SaveAsync refusing it.
name.Update("");
Console.WriteLine($"Invalid update: errors [{string.Join(", ", name.ValidationErrors)}], dirty {name.IsDirty}");
try
{
    await name.SaveAsync();
}
catch (InvalidOperationException ex)
{
    Console.WriteLine($"Save refused: {ex.Message}");
}
name.Update("Grace");
await name.SaveAsync();
Console.WriteLine($"Valid update: {name.Value}, dirty {name.IsDirty}");
