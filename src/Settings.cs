using WelbelioORMLib.Imposition;
using ERP_Optima;
using ERP_Optima.WorkAdvHelpers;
using Logger;

namespace CalsaVo
{
    /// <summary>
    /// Process-wide mutable flag; false by default, so test mode must be switched on explicitly.
    /// </summary>
    public static class Settings
    {
        public static bool testMode_StartDemo = false;
    }
}
