/*
 * Gives named values as nullable doubles and signals when they change.
 */
namespace AlvoTro.Core.Values;

public interface IValueSource
{
    event EventHandler<ValueChangedEventArgs>? ValueChanged;
    double? GetValue(string name);
}
