/*
 * Enumerates two cultures; English is zero, making it the default value, and Russian is one.
 */
namespace GarleTro
{
    public enum eCulture
    {
        English = 0,
        Russian,
    };
}
