/*
 * Connects duels to a guard type found by name in the plugin assembly, so the guard side can ask
 * who is duelling and the duel side can ask which creatures are guards. Install writes a duel
 * check into that type's static DuelCheck field or settable property, fitting it to whichever
 * one-argument bool delegate type is declared there. IsGuard calls the type's static IsGuard
 * method through reflection. The type lookup runs once and is cached; when something is missing,
 * Install records why in HookInfo and IsGuard returns false.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// The link to the server's guard system, found by name at run time so that a build without it still
    /// works. It gets a check for who is in a duel, and is asked whether a creature is one of its guards.
    /// Without it, no creature counts as a guard.
    /// </summary>
    public static class DuelGuards
    {
        public const string TypeName = "ValheimMMO.World.GuardServer";
        /// <summary>
        /// Set by the first lookup, so a missing type is not searched for again.
        /// </summary>
        private static bool _looked;
        private static Type _type;
        private static MethodInfo _isGuard;
        public static bool HookSet { get; private set; }
        /// <summary>
        /// Readable state of the hook, kept for diagnostics.
        /// </summary>
        public static string HookInfo { get; private set; } = "not looked up yet";

        private static Type GuardType()
        {
            if (_looked)
            {
                return _type;
            }

            _looked = true;
            try
            {
                // GetType with false returns null rather than throwing when the type is absent;
                // the catch covers other lookup errors.
                _type = typeof(Plugin).Assembly.GetType(TypeName, false);
            }
            catch (Exception)
            {
                _type = null;
            }

            if (_type != null)
            {
                foreach (var m in _type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    // The method must be static, named IsGuard, return bool and take one parameter
                    // that a Character can be passed to, so a Character parameter or one of its
                    // base types both match.
                    if (m.Name != "IsGuard" || m.ReturnType != typeof(bool))
                    {
                        continue;
                    }

                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(typeof(Character)))
                    {
                        _isGuard = m;
                        break;
                    }
                }
            }

            return _type;
        }

        /// <summary>Hands the guard system its duel check, once.</summary>
        public static void Install()
        {
            // Once set, later calls return at once; a failed attempt leaves HookSet false, so a
            // later call repeats the checks.
            if (HookSet)
            {
                return;
            }

            var t = GuardType();
            if (t == null)
            {
                HookInfo = "no " + TypeName + " in this build";
                return;
            }

            try
            {
                Type want = null;
                var fd = t.GetField("DuelCheck", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // A field named DuelCheck takes precedence; the property is only looked up when no
                // such field exists, and it must be writable.
                var pr = fd == null ? t.GetProperty("DuelCheck", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
                if (fd != null)
                {
                    want = fd.FieldType;
                }
                else if (pr != null && pr.CanWrite)
                {
                    want = pr.PropertyType;
                }

                if (want == null)
                {
                    HookInfo = TypeName + " has no settable DuelCheck";
                    return;
                }

                var d = Make(want);
                if (d == null)
                {
                    HookInfo = "DuelCheck is a " + want.Name + ", not a supported delegate";
                    return;
                }

                if (fd != null)
                {
                    fd.SetValue(null, d);
                }
                else
                {
                    pr.SetValue(null, d, null);
                }

                HookSet = true;
                HookInfo = "DuelCheck set (" + want.Name + ")";
                Plugin.Log.LogInfo("Duels: guard hook " + HookInfo);
            }
            catch (Exception e)
            {
                HookInfo = "setting DuelCheck failed: " + e.Message;
                Plugin.Log.LogWarning("Duels: " + HookInfo);
            }
        }

        private static Delegate Make(Type want)
        {
            // Exact Func types are matched first; any other delegate type is handled below by its
            // Invoke signature.
            if (want == typeof(Func<string, bool>))
            {
                return (Func<string, bool>)Duels.InDuel;
            }

            if (want == typeof(Func<Player, bool>))
            {
                return (Func<Player, bool>)(p => p != null && Duels.InDuel(p.GetPlayerName()));
            }

            if (want == typeof(Func<Character, bool>))
            {
                return (Func<Character, bool>)(c => c is Player pl && Duels.InDuel(pl.GetPlayerName()));
            }

            if (!typeof(Delegate).IsAssignableFrom(want))
            {
                return null;
            }

            var invoke = want.GetMethod("Invoke");
            if (invoke == null || invoke.ReturnType != typeof(bool) || invoke.GetParameters().Length != 1)
            {
                return null;
            }

            var p0 = invoke.GetParameters()[0].ParameterType;
            // Picks the private adapter whose parameter type equals the delegate's single
            // parameter; nameof keeps these strings tied to the method names below.
            string name = p0 == typeof(string) ? nameof(ByName) : p0 == typeof(Player) ? nameof(ByPlayer) : p0 == typeof(Character) ? nameof(ByCharacter) : null;
            if (name == null)
            {
                return null;
            }

            // CreateDelegate builds the requested delegate type over the chosen static method.
            return Delegate.CreateDelegate(want, typeof(DuelGuards).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        private static bool ByName(string name)
        {
            return Duels.InDuel(name);
        }

        private static bool ByPlayer(Player p)
        {
            return p != null && Duels.InDuel(p.GetPlayerName());
        }

        private static bool ByCharacter(Character c)
        {
            return c is Player pl && Duels.InDuel(pl.GetPlayerName());
        }

        /// <summary>Whether a character is one of the server's guards.</summary>
        public static bool IsGuard(Character c)
        {
            // Players are never guards, and with no type or no IsGuard method nothing is.
            if (c == null || c is Player || GuardType() == null || _isGuard == null)
            {
                return false;
            }

            try
            {
                return (bool)_isGuard.Invoke(null, new object[] { c });
            }
            catch (Exception)
            {
                // A guard check that throws counts as not a guard.
                return false;
            }
        }
    }
}
