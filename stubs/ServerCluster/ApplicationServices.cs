// Stand-in for PELDEBEX.ServerCluster.ApplicationServices: the product service's exe name, whose
// .config in the install folder holds the appSettings connectionType and connectionString.
namespace PELDEBEX.ServerCluster.ApplicationServices
{
    public static class Constant
    {
        public const string PWS_SERVICE_EXE_NAME = "VserverService.exe";
    }
}
