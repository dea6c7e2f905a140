// The log's debugging helpers are imported under this namespace by many files; the classes they
// use (Log, LogLevel, MtStackTrace, LogStreamUtil) stand in ModestTree and ModestTree.Util.
namespace ModestTree.Util.Debugging
{
}
