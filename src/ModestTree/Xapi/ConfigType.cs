/*
 * Names three configuration kinds: Basic, BasicEncoded and Custom.
 */
namespace ModestTree.Xapi
{
    public enum ConfigType
    {
        Basic,
        BasicEncoded,
        Custom,
    }
}
