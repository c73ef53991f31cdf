/*
 * Lists four states, from NoAny2Gsx through NotInstalled to Installed.
 */
namespace AlvoTro.Core.Bridges;

public enum Any2GsxPluginState
{
    NoAny2Gsx,
    NoFenixPlugin,
    NotInstalled,
    Installed
}
