namespace AlvoTro.Core.Values;

/// <summary>A simulator as the windows see it: its state and its values.</summary>
public interface ISimSource : ISimState, IValueSource
{
}
