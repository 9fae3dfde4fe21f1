/*
 * Declares an empty public class with no members or behaviour.
 */
namespace SOLLERIA.Core;

public class Class1
{
}
