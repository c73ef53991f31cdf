/*
 * Carries a changed value's name and its new, possibly null, value.
 */
namespace AlvoTro.Core.Values;

public sealed class ValueChangedEventArgs : EventArgs
{
    public ValueChangedEventArgs(string name, double? value)
    {
        Name = name;
        Value = value;
    }
    public string Name { get; }
    public double? Value { get; }
}
