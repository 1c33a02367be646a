/*
 * Holds two strings, Current and LastGood, both empty by default.
 */
namespace QuabeDor
{
    public sealed class ShellState { public string Current { get; set; } = ""; public string LastGood { get; set; } = ""; }
}
