// Stand-in for LSPDFR's backup enums.
namespace LSPD_First_Response
{
    public enum EBackupResponseType { Code2, Code3, Pursuit }

    public enum EBackupUnitType { LocalUnit, AirUnit, Firetruck }
}
