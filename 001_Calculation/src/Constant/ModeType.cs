/*
 * Indoor unit operating modes; Auto is zero and the rest count upward by one.
 */
namespace Calculation.Constant
{
    public enum ModeType
    {
        Auto=0,
        Cool,
        Dry,
        HealthDry,
        Heat,
        DrySuit,
        Blowing,
    }
}
