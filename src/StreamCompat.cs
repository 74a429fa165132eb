/*
 * Binds the game's tile entity write(PooledBinaryWriter, mode) and read(PooledBinaryReader, mode)
 * by their shape at runtime, so saving and syncing still work when a game build renames the mode
 * enums or adds optional parameters. The mode is passed as an int and converted to whatever enum
 * the found method takes; optional parameters get their defaults. Missing names what was not
 * found, "" when both were. TERead and TEWrite are the mod's own modes, equal to the game's.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MobileWorkstations
{
    // The modes a tile entity is read in; the same values as the game's StreamModeRead.
    public enum TERead { Persistency = 0, FromServer = 1, FromClient = 2 }

    // The modes a tile entity is written in; the same values as the game's StreamModeWrite.
    public enum TEWrite { Persistency = 0, ToServer = 1, ToClient = 2 }

    public static class StreamCompat
    {
        public static readonly Action<TileEntity, PooledBinaryWriter, int> Write = Bind<PooledBinaryWriter>("write");
        public static readonly Action<TileEntity, PooledBinaryReader, int> Read = Bind<PooledBinaryReader>("read");

        public static string Missing
        {
            get
            {
                return string.Join(", ", new[] { IfMissing("write", typeof(PooledBinaryWriter)), IfMissing("read", typeof(PooledBinaryReader)) }.Where(_s => _s != ""));
            }
        }

        static string IfMissing(string _name, Type _stream) => Pick(_name, _stream).M != null ? "" : "TileEntity." + _name + "(" + _stream.Name + ", mode)";

        // A public instance method with the stream, then an int or enum mode, then only optional
        // parameters; the fewest parameters wins.
        static (MethodInfo M, ParameterInfo[] P) Pick(string _name, Type _stream)
        {
            return typeof(TileEntity).GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(_m => _m.Name == _name)
                .Select(_m => (M: _m, P: _m.GetParameters()))
                .Where(_t => _t.P.Length >= 2 && _t.P[0].ParameterType == _stream
                    && (_t.P[1].ParameterType == typeof(int) || (_t.P[1].ParameterType.IsEnum && Enum.GetUnderlyingType(_t.P[1].ParameterType) == typeof(int)))
                    && _t.P.Skip(2).All(_p => _p.IsOptional && !_p.ParameterType.IsByRef))
                .OrderBy(_t => _t.P.Length).FirstOrDefault();
        }

        // The bound call; when nothing fits, a call that says so.
        static Action<TileEntity, T, int> Bind<T>(string _name)
        {
            try
            {
                var _pick = Pick(_name, typeof(T));
                if (_pick.M != null)
                {
                    var _te = Expression.Parameter(typeof(TileEntity), "te");
                    var _stream = Expression.Parameter(typeof(T), "stream");
                    var _mode = Expression.Parameter(typeof(int), "mode");
                    return Expression.Lambda<Action<TileEntity, T, int>>(
                        Expression.Call(_te, _pick.M, new Expression[] { _stream, Expression.Convert(_mode, _pick.P[1].ParameterType) }.Concat(
                            _pick.P.Skip(2).Select(_p => (Expression)Expression.Constant(_p.DefaultValue == DBNull.Value ? null : _p.DefaultValue, _p.ParameterType)))),
                        _te, _stream, _mode).Compile();
                }
            }
            catch (Exception _e)
            {
                Log.Warning("[MobileWorkstations] could not bind TileEntity." + _name + ": " + _e.Message);
            }
            return (_te, _stream, _mode) => throw new InvalidOperationException("this game build has no TileEntity." + _name + "(" + typeof(T).Name + ", mode)");
        }
    }
}
