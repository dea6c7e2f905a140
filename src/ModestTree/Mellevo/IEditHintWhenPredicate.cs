/*
 * Per-EditProperty predicate that returns whether the property should be included.
 */
namespace ModestTree.Mellevo
{
    public interface IEditHintWhenPredicate
    {
        bool ShouldInclude(EditProperty property);
    }
}
