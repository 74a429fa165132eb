/*
 * Reads an item stack's count and value, and an item value's type, through reflection, so one
 * build works whether the game exposes them as fields or properties. Each member is looked up by
 * name on first use, preferring a public instance property, and kept in a static for later calls.
 */
using System.Reflection;

namespace MobileWorkstations
{
  //  count, itemValue and ItemValue.type are fields on some game versions and properties on
  //  others; each is resolved once and cached.
  internal static class ItemCompat
  {
    private static MemberInfo countM, valueM, typeM;
    private static object Get(ref MemberInfo _m, System.Type _t, string _name, object _o)
    {
      // If neither member exists, the cache stays null and the lookup repeats on every call.
      if (_m == null) _m = (MemberInfo)_t.GetProperty(_name, BindingFlags.Instance | BindingFlags.Public) ?? _t.GetField(_name, BindingFlags.Instance | BindingFlags.Public);
      PropertyInfo pi = _m as PropertyInfo;
      return pi != null ? pi.GetValue(_o) : (_m as FieldInfo)?.GetValue(_o);
    }
    public static int Count(ItemStack _s)
    {
      // A null stack or an unresolved member counts as zero.
      return _s == null ? 0 : (int)(Get(ref countM, typeof(ItemStack), "count", _s) ?? 0);
    }
    public static ItemValue Value(ItemStack _s)
    {
      //  only valid when !_s.IsEmpty()
      return _s == null ? null : (Get(ref valueM, typeof(ItemStack), "itemValue", _s) as ItemValue);
    }
    public static int Type(ItemValue _v)
    {
      return _v == null ? 0 : (int)(Get(ref typeM, typeof(ItemValue), "type", _v) ?? 0);
    }
  }
}
