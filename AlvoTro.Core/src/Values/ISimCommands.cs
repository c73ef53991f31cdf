/*
 * Passes a code string to the simulator to be executed.
 */
namespace AlvoTro.Core.Values;

public interface ISimCommands
{
    void Execute(string code);
}
