// Stand-in for the host's COM helpers. This machine has no COM: GetActiveObject fails as the
// real call does when no such object runs (MK_E_UNAVAILABLE).
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
            => throw new COMException($"Operation unavailable: no running object for '{progId}' (0x800401E3)", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic DynamicInvoke(this object target) => new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty | BindingFlags.GetField, null, target, null);
                return true;
            }
        }
    }
}
