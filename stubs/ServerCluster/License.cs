// Stand-in for the product's licence library (PELDEBEX.ServerCluster.License and the feature list
// in PELDEBEX.ServerCluster.Common). The licence check stays in force: this stand-in reads no
// licence and grants no feature.
namespace PELDEBEX.ServerCluster.Common
{
    public enum ClientFeatureType
    {
        BackupandRestoreDatabase
    }
}

namespace PELDEBEX.ServerCluster.License
{
    using PELDEBEX.ServerCluster.Common;

    public interface ILicenseFile
    {
        LicenseFileItem LicenseFileItem { get; }

        void LoadLicense(string folder, string name);
    }

    public class LicenseFile : ILicenseFile
    {
        public LicenseFileItem LicenseFileItem { get; } = new LicenseFileItem();

        public void LoadLicense(string folder, string name)
        {
        }
    }

    public class LicenseFileItem
    {
        public bool HasFullLicense(ClientFeatureType feature)
        {
            return false;
        }
    }
}
