/*
 * Declares a contract with a single parameterless Run method for an installer.
 */
namespace fenvoZo.Installer
{
    internal interface IInstaller
    {
        void Run();
    }
}
