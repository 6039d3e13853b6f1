/*
 * Declares a serializable struct holding a method name and a target type name as strings.
 */
namespace VirtualInfrastructure
{
    [System.Serializable()]
    public struct DelegateInfo
    {
        public System.String MethodName;
        public System.String TargetTypeName;
    }
}
