/*
 * Integer ids for compute functions; gestation length uses id 1.
 */
namespace Secretariat.Core.Model
{
    public static class ComputedFromFunctionIds
    {
        public const int GestationLengthFunctionId = 1;
    }
}
