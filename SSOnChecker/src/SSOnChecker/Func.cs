/*
 * Parameterless delegate returning T, used to hold each test's check.
 */
namespace SSOnChecker
{
    public delegate T Func<T>();
}
