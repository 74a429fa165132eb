/*
 * Binds game methods by their parameter shape at runtime, so calls still work when a game version
 * adds optional parameters. Each binder searches by reflection for a method with the needed
 * leading parameters followed only by optional ones. It then compiles an expression that passes
 * those defaults and keeps the delegate in a static field. When nothing fits, the field stays null
 * and each call falls back to a warning.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace LorviRia.Compat
{
    //Log, bound by shape so that differing overloads across game versions
    //still resolve. Messages go out unformatted when there are no args.
    public static class GameLog
    {
        /// <summary>
        /// Bound once when the class is first used; when no Error or Exception method fits, the
        /// field is null and calls go to Log.Warning with an ERR or EXC prefix.
        /// </summary>
        static readonly Action<string> error = Bind<Action<string>>(typeof(Log), "Error", typeof(string));
        static readonly Action<Exception> exception = Bind<Action<Exception>>(typeof(Log), "Exception", typeof(Exception));

        public static void Error(string msg)
        {
            if (error != null) { error(msg); } else { Log.Warning("ERR " + msg); }
        }

        public static void Error(string format, params object[] args)
        {
            string msg;
            // With no args the format is logged as it is, so braces in it are never parsed; a
            // malformed format is logged unformatted instead of throwing.
            try { msg = args != null && args.Length > 0 ? string.Format(format, args) : format; }
            catch (FormatException) { msg = format; }
            Error(msg);
        }

        public static void Exception(Exception e)
        {
            if (exception != null) { exception(e); } else { Log.Warning("EXC " + e); }
        }

        public static void Out(string msg) { Log.Out(msg); }
        public static void Warning(string msg) { Log.Warning(msg); }

        //Binds a public static method by its shape: the given leading
        //parameter types, then only optional (non-ref) parameters, which
        //are passed their defaults. Null when there is no such method.
        internal static TDelegate Bind<TDelegate>(Type type, string name, params Type[] lead) where TDelegate : Delegate
        {
            try
            {
                // The candidate with the fewest parameters wins. For lead (string), Error(string)
                // beats Error(string, int = 0), and a params array parameter rules a method out
                // because it is not optional.
                var pick = type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => x.Name == name)
                    .Select(x => (M: x, P: x.GetParameters()))
                    .Where(t => t.P.Length >= lead.Length
                        && t.P.Take(lead.Length).Select(p => p.ParameterType).SequenceEqual(lead)
                        && t.P.Skip(lead.Length).All(p => p.IsOptional && !p.ParameterType.IsByRef))
                    .OrderBy(t => t.P.Length).FirstOrDefault();
                // FirstOrDefault on a tuple gives a default tuple, so a null M means no method
                // matched.
                if (pick.M == null) { return null; }
                var leadArgs = lead.Select((t, i) => Expression.Parameter(t, "a" + i)).ToArray();
                return Expression.Lambda<TDelegate>(
                    Expression.Call(pick.M, leadArgs.Cast<Expression>().Concat(
                        pick.P.Skip(lead.Length).Select(p => (Expression)Expression.Constant(p.DefaultValue == DBNull.Value ? null : p.DefaultValue, p.ParameterType)))),
                    leadArgs).Compile();
            }
            catch (Exception e)
            {
                Log.Warning("[LorviRia.Compat] could not bind " + type.Name + "." + name + ": " + e.Message);
                return null;
            }
        }
    }

    //EntityBuffs.AddBuff by name, whatever optional parameters this game
    //version adds after the name.
    public static class GameBuffs
    {
        static readonly Func<EntityBuffs, string, EntityBuffs.BuffStatus> addBuff = BindAddBuff();

        public static EntityBuffs.BuffStatus AddBuffCompat(this EntityBuffs buffs, string name)
        {
            if (addBuff == null)
            {
                Log.Warning("[LorviRia.Compat] no EntityBuffs.AddBuff(string, ...) in this game - buff " + name + " not added.");
                // With no bound method every call warns and returns a failed status instead of
                // throwing.
                return EntityBuffs.BuffStatus.FailedInvalidName;
            }
            return addBuff(buffs, name);
        }

        static Func<EntityBuffs, string, EntityBuffs.BuffStatus> BindAddBuff()
        {
            try
            {
                // Uses the same shape search as Bind, but over instance methods, and also requires
                // the BuffStatus return type so the delegate type fits.
                var pick = typeof(EntityBuffs).GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(x => x.Name == "AddBuff" && x.ReturnType == typeof(EntityBuffs.BuffStatus))
                    .Select(x => (M: x, P: x.GetParameters()))
                    .Where(t => t.P.Length >= 1 && t.P[0].ParameterType == typeof(string) && t.P.Skip(1).All(p => p.IsOptional && !p.ParameterType.IsByRef))
                    .OrderBy(t => t.P.Length).FirstOrDefault();
                if (pick.M == null) { return null; }
                var buffs = Expression.Parameter(typeof(EntityBuffs), "buffs");
                var name = Expression.Parameter(typeof(string), "name");
                return Expression.Lambda<Func<EntityBuffs, string, EntityBuffs.BuffStatus>>(
                    Expression.Call(buffs, pick.M, new Expression[] { name }.Concat(
                        pick.P.Skip(1).Select(p => (Expression)Expression.Constant(p.DefaultValue == DBNull.Value ? null : p.DefaultValue, p.ParameterType)))),
                    buffs, name).Compile();
            }
            catch (Exception e)
            {
                Log.Warning("[LorviRia.Compat] could not bind EntityBuffs.AddBuff: " + e.Message);
                return null;
            }
        }
    }
}
