/*
 * Compares UserComplexityMode values by their underlying enum numbers. For any mode x, IsAtMost(x,
 * x) and IsAtLeast(x, x) are true, while IsLessThan(x, x) and IsGreaterThan(x, x) are false.
 */
namespace ModestTree.Mellevo
{
    public static class UserComplexityModeExtensions
    {
        public static bool IsAtMost(this UserComplexityMode value, UserComplexityMode mode)
        {
            return value <= mode;
        }

        public static bool IsAtLeast(this UserComplexityMode value, UserComplexityMode mode)
        {
            return value >= mode;
        }

        public static bool IsLessThan(this UserComplexityMode value, UserComplexityMode mode)
        {
            return value < mode;
        }

        public static bool IsGreaterThan(this UserComplexityMode value, UserComplexityMode mode)
        {
            return value > mode;
        }
    }
}
