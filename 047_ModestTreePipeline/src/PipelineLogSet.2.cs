namespace ModestTree.Pipeline
{
}
