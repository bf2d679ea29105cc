namespace fenvoZo.Core
{
    class RegistryUtils
    {
    }
}
