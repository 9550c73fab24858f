// Stand-in for SharePoint's CAML query engine (what SPList.GetItems does with an SPQuery): Where, OrderBy, RowLimit, folder scope.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Item = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.SharePoint
{
    internal static class Caml
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] modStat = { "Approved", "Rejected", "Pending", "Draft", "Scheduled" };

        static SPException Bad(string what) { return new SPException("Cannot complete this action. Invalid CAML: " + what); }

        public static List<Item> Select(ListData l, SPQuery q, int userId)
        {
            XElement root;
            try { root = XElement.Parse("<Query>" + (q.Query ?? "") + "</Query>"); }
            catch (XmlException e) { throw Bad(e.Message); }
            if (root.Element("Query") != null) root = root.Element("Query");

            // folder scope: only items directly in the folder (the root folder when none is given)
            string dir = q.Folder != null ? q.Folder.ServerRelativeUrl : l.Root;
            Func<Item, bool> inScope = v => ((string)v["FileDirRef"]).Equals(dir, StringComparison.OrdinalIgnoreCase);

            Func<Item, bool> where = v => true;
            XElement w = root.Element("Where");
            if (w != null && w.HasElements)
            {
                if (w.Elements().Count() != 1) throw Bad("<Where> holds more than one condition");
                where = Cond(w.Elements().First(), l, userId);
            }

            IEnumerable<Item> r = l.Items.Where(inScope).Where(where);
            IOrderedEnumerable<Item> o = null;
            XElement ob = root.Element("OrderBy");
            foreach (XElement fr in ob == null ? Enumerable.Empty<XElement>() : ob.Elements("FieldRef"))
            {
                SPField f = FieldOf(fr, l);
                bool desc = string.Equals((string)fr.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                Func<Item, object> key = v => SortKey(Get(v, f), f);
                o = o == null ? (desc ? r.OrderByDescending(key, Order) : r.OrderBy(key, Order))
                              : (desc ? o.ThenByDescending(key, Order) : o.ThenBy(key, Order));
            }
            r = o ?? r.OrderBy(v => (int)v["ID"]);
            if (q.RowLimit > 0) r = r.Take((int)q.RowLimit);
            return r.ToList();
        }

        static object Get(Item v, SPField f) { object o; return v.TryGetValue(f.InternalName, out o) ? o : null; }

        static SPField FieldOf(XElement fr, ListData l)
        {
            string name = fr == null ? null : (string)fr.Attribute("Name");
            if (name == null) throw Bad("FieldRef without Name");
            SPField f = l.Field(name);
            if (f == null) throw new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields. (" + name + ")");
            return f;
        }

        static Func<Item, bool> Cond(XElement e, ListData l, int userId)
        {
            string op = e.Name.LocalName;
            switch (op)
            {
                case "And":
                case "Or":
                    {
                        List<XElement> c = e.Elements().ToList();
                        if (c.Count != 2) throw Bad("<" + op + "> needs exactly two conditions");
                        Func<Item, bool> a = Cond(c[0], l, userId), b = Cond(c[1], l, userId);
                        if (op == "And") return v => a(v) && b(v);
                        return v => a(v) || b(v);
                    }
                case "IsNull":
                case "IsNotNull":
                    {
                        SPField f = FieldOf(e.Element("FieldRef"), l);
                        return v => (Atoms(Get(v, f), f, false).Count == 0) == (op == "IsNull");
                    }
                case "Eq": case "Neq": case "Gt": case "Lt": case "Geq": case "Leq":
                case "Contains": case "BeginsWith": case "In":
                    {
                        XElement fr = e.Element("FieldRef");
                        SPField f = FieldOf(fr, l);
                        bool byId = string.Equals((string)fr.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
                        List<XElement> values = op == "In" ? (e.Element("Values") ?? new XElement("Values")).Elements("Value").ToList() : e.Elements("Value").ToList();
                        if (values.Count == 0 || (op != "In" && values.Count > 1)) throw Bad("<" + op + "> without one <Value>");
                        byId |= values.Any(ve => ve.Element("UserID") != null);
                        var tests = values.Select(ve => Test(op == "In" ? "Eq" : op, ve, userId, byId)).ToList();
                        return v =>
                        {
                            List<object> atoms = Atoms(Get(v, f), f, byId);
                            if (atoms.Count == 0) return false;
                            if (op == "Neq") return !atoms.Any(a => tests[0](a));
                            return tests.Any(t => atoms.Any(a => t(a)));
                        };
                    }
                // Membership, DateRangesOverlap, Includes and NotIncludes, which SharePoint's CAML
                // accepts, land in this branch and throw here.
                default:
                    throw Bad("unknown element <" + op + ">");
            }
        }

        // a test of one value against the query value; for Neq the test is "equal" (the caller negates)
        static Func<object, bool> Test(string op, XElement ve, int userId, bool byId)
        {
            string type = ((string)ve.Attribute("Type") ?? "Text").ToLowerInvariant();
            bool time = string.Equals((string)ve.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);
            string q = ve.Value;
            XElement special = ve.Elements().FirstOrDefault();
            if (special != null)
            {
                string n = special.Name.LocalName;
                if (n == "UserID") q = userId.ToString(Inv);
                else if (n == "Today" || n == "Now")
                {
                    string off = (string)special.Attribute("OffsetDays") ?? (string)special.Attribute("Offset") ?? "0";
                    q = (n == "Now" ? DateTime.Now : DateTime.Today).AddDays(int.Parse(off, Inv)).ToString("s", Inv);
                    type = "datetime";
                }
                else throw Bad("unknown value <" + n + ">");
            }
            if (byId) type = "integer";
            if (op == "Contains") return a => Str(a).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            if (op == "BeginsWith") return a => Str(a).StartsWith(q, StringComparison.OrdinalIgnoreCase);
            Func<object, int> cmp;
            switch (type)
            {
                case "number": case "currency": case "integer": case "counter": case "modstat":
                    { double d = Num(q); cmp = a => Num(a).CompareTo(d); break; }
                case "datetime":
                    {
                        DateTime d = Date(q);
                        cmp = a => time ? Date(a).CompareTo(d) : Date(a).Date.CompareTo(d.Date);
                        break;
                    }
                case "boolean":
                    { bool b = Bool(q); cmp = a => Bool(a).CompareTo(b); break; }
                default:
                    cmp = a => string.Compare(Str(a), q, StringComparison.OrdinalIgnoreCase); break;
            }
            switch (op)
            {
                case "Eq": case "Neq": return a => cmp(a) == 0;
                case "Gt": return a => cmp(a) > 0;
                case "Lt": return a => cmp(a) < 0;
                case "Geq": return a => cmp(a) >= 0;
                default: return a => cmp(a) <= 0;
            }
        }

        // the values a stored value is compared by: lookup/user texts (or ids), the choices of a multi choice, a URL's address
        static List<object> Atoms(object o, SPField f, bool byId)
        {
            List<object> r = new List<object>();
            string s = o as string;
            if (o == null || s == "") return r;
            if (s != null && (f.Type == SPFieldType.Lookup || f.Type == SPFieldType.User) && s.Contains(";#"))
            {
                string[] p = s.Split(new[] { ";#" }, StringSplitOptions.None);
                for (int i = 0; i + 1 < p.Length; i += 2) r.Add(byId ? (object)p[i] : p[i + 1]);
            }
            else if (s != null && f.Type == SPFieldType.MultiChoice)
                r.AddRange(s.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
            else if (s != null && f.Type == SPFieldType.URL && s.Contains(", "))
                r.Add(s.Substring(0, s.IndexOf(", ", StringComparison.Ordinal)));
            else
                r.Add(o);
            return r;
        }

        static object SortKey(object o, SPField f)
        {
            List<object> a = Atoms(o, f, false);
            return f.Type == SPFieldType.MultiChoice ? o : a.Count == 0 ? null : a[0];
        }

        static readonly Comparer<object> Order = Comparer<object>.Create((a, b) =>
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is string || b is string || a.GetType() != b.GetType()) return string.Compare(Str(a), Str(b), StringComparison.OrdinalIgnoreCase);
            return ((IComparable)a).CompareTo(b);
        });

        static string Str(object o)
        {
            if (o is DateTime) return ((DateTime)o).ToString("s", Inv);
            if (o is bool) return (bool)o ? "1" : "0";
            return Convert.ToString(o, Inv);
        }

        static double Num(object o)
        {
            if (o is bool) return (bool)o ? 1 : 0;
            if (!(o is string)) return Convert.ToDouble(o, Inv);
            double d;
            int i = Array.FindIndex(modStat, x => x.Equals((string)o, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
            if (!double.TryParse((string)o, NumberStyles.Float, Inv, out d)) throw Bad("'" + o + "' is not a number");
            return d;
        }

        static DateTime Date(object o)
        {
            if (o is DateTime) return (DateTime)o;
            DateTime d;
            if (!DateTime.TryParse(Str(o), Inv, DateTimeStyles.RoundtripKind, out d)) throw Bad("'" + o + "' is not a date");
            return d;
        }

        static bool Bool(object o)
        {
            if (o is bool) return (bool)o;
            string s = Str(o).Trim();
            return s == "1" || s.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }
    }
}
