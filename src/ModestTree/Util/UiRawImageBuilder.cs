using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Util
{
    // $Id="aipuedzy"
    public class UiRawImageBuilder : UiControlBuilderBase<MgRawImage>
    {
    }
}
