/*
 * Keeps the best runs for each pair of game mode and difficulty in one flat list, and turns that
 * list into text and back. Top filters the list for a pair, sorts it with Better and cuts it to
 * Keep entries. Submit and Parse both run their results through Top, so the stored list never
 * holds more than Keep runs for any pair they touched. Serialize writes a header line, then one
 * semicolon-separated line per run. Parse reads those lines back, checks every field and drops bad
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SelvoVio
{
    // Рекорды забегов. Отсортированный список по режиму и уровню сложности, сериализуется
    // в строку. Сделано чистым классом без движковых типов.
    //
    // Сравнение: в классическом режиме выше быстрее, при равенстве времени меньше возвратов,
    // затем больше спасённых. В бесконечном режиме выше больше городов, при равенстве быстрее,
    // при полном равенстве больше спасённых.
    public sealed class RunRecords
    {
        /// <summary>
        /// Mode codes. Better and Submit only test for Endless, so any other value is ranked by the
        /// classic rules, but Parse accepts only 0 and 1.
        /// </summary>
        public const int Classic = 0;
        public const int Endless = 1;
        public const int Keep = 10;
        /// <summary>
        /// Serialize writes this as the first line and Parse skips it, but Parse does not require
        /// it to be there.
        /// </summary>
        private const string Header = "PGREC1";

        /// <summary>
        /// Runs of every mode and difficulty share this list. Among records that Better ranks
        /// equal, their order here decides which one comes first.
        /// </summary>
        private readonly List<RunRecord> all = new List<RunRecord>();

        public int Count => all.Count;

        /// <summary>
        /// The mode is taken from a only, so both records must share a mode. Times that differ by
        /// no more than 0.05 s count as equal: 12.30 against 12.33 falls through to the next rule.
        /// </summary>
        public static bool Better(RunRecord a, RunRecord b)
        {
            if (a.Mode == Endless)
            {
                if (a.Cities != b.Cities) return a.Cities > b.Cities;
                if (Math.Abs(a.Seconds - b.Seconds) > 0.05f) return a.Seconds < b.Seconds;
                return a.Saved > b.Saved;
            }
            if (Math.Abs(a.Seconds - b.Seconds) > 0.05f) return a.Seconds < b.Seconds;
            if (a.Returns != b.Returns) return a.Returns < b.Returns;
            return a.Saved > b.Saved;
        }

        public List<RunRecord> Top(int mode, int difficulty)
        {
            var list = new List<RunRecord>();
            for (int i = 0; i < all.Count; i++)
                if (all[i].Mode == mode && all[i].Difficulty == difficulty) list.Add(all[i]);
            // Сортировка вставками: устойчивая, и при равенстве сохраняется порядок записи --
            // свежий рекорд не встанет выше прежнего, если не лучше его.
            for (int i = 1; i < list.Count; i++)
            {
                var r = list[i];
                int j = i - 1;
                // Better is strict, so the shift stops at an equal record and the newer run stays
                // below it.
                while (j >= 0 && Better(r, list[j])) { list[j + 1] = list[j]; j--; }
                list[j + 1] = r;
            }
            // The cut happens after sorting, so what is kept is the best Keep runs and not the
            // first ones stored.
            if (list.Count > Keep)
                list.RemoveRange(Keep, list.Count - Keep);
            return list;
        }

        public RunRecord Best(int mode, int difficulty)
        {
            var top = Top(mode, difficulty);
            // Returns null when the pair has no runs.
            return top.Count > 0 ? top[0] : null;
        }

        // Добавляет запись и возвращает её место 1..Keep, если попала в список, иначе 0.
        // Бесконечный забег без единого города не записывается.
        public int Submit(RunRecord r)
        {
            if (r == null) return 0;
            if (r.Mode == Endless && r.Cities < 1) return 0;
            // The run is added before ranking so that Top places it among the existing runs.
            all.Add(r);
            var top = Top(r.Mode, r.Difficulty);
            // IndexOf gives -1 for a run that fell outside the top Keep, which turns into place 0.
            int place = top.IndexOf(r) + 1;
            // Drops every run of this pair that did not make the cut, including the new run if it
            // lost. Other pairs are left untouched.
            all.RemoveAll(x => x.Mode == r.Mode && x.Difficulty == r.Difficulty && !top.Contains(x));
            return place;
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            // Only modes 0–1 and difficulties 0–2 are written. Stored runs with any other
            // difficulty are not saved.
            for (int mode = 0; mode <= 1; mode++)
                for (int d = 0; d < 3; d++)
                {
                    var list = Top(mode, d);
                    for (int i = 0; i < list.Count; i++)
                    {
                        var r = list[i];
                        // Seconds are written with one decimal in invariant culture, so 12.34 is
                        // saved as 12.3. The date is cleaned so it cannot add fields or lines.
                        sb.Append(r.Mode).Append(';').Append(r.Difficulty).Append(';')
                          .Append(r.Seconds.ToString("0.0", CultureInfo.InvariantCulture)).Append(';')
                          .Append(r.Cities).Append(';').Append(r.Returns).Append(';').Append(r.Saved).Append(';')
                          .Append(Clean(r.Date)).Append('\n');
                    }
                }
            return sb.ToString();
        }

        private static string Clean(string s)
        {
            // A null or empty date is written as an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace(';', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        // Разбор с проверкой: кривые строки отбрасываются, а не роняют разбор.
        // У каждой пары режим-сложность оставляются только лучшие Keep записей.
        public static RunRecords Parse(string text)
        {
            var r = new RunRecords();
            if (string.IsNullOrEmpty(text)) return r;
            // Trim below also removes the carriage return left by CRLF line endings.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line == Header) continue;
                var f = line.Split(';');
                // Fields after the seventh are ignored.
                if (f.Length < 7) continue;
                if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mode)) continue;
                if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int d)) continue;
                if (!float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) continue;
                if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cities)) continue;
                if (!int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int back)) continue;
                if (!int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int saved)) continue;
                // Values outside these ranges are treated like unparsable lines and skipped.
                if (mode < 0 || mode > 1 || d < 0 || d > 2) continue;
                if (float.IsNaN(s) || float.IsInfinity(s) || s < 0 || s > 10000000f) continue;
                if (cities < 0 || cities > 100000) continue;
                if (back < 0 || back > 100000) continue;
                if (saved < 0 || saved > 100000) continue;
                var rec = new RunRecord();
                rec.Mode = mode;
                rec.Difficulty = d;
                rec.Seconds = s;
                rec.Cities = cities;
                rec.Returns = back;
                rec.Saved = saved;
                rec.Date = f[6].Trim();
                r.all.Add(rec);
            }
            // Rebuilding through Top sorts each pair and cuts it to Keep, even if the text held
            // more runs.
            var clean = new RunRecords();
            for (int mode = 0; mode <= 1; mode++)
                for (int d = 0; d < 3; d++)
                    clean.all.AddRange(r.Top(mode, d));
            return clean;
        }

        // М:СС, или Ч:ММ:СС, если час набран.
        public static string Clock(float seconds)
        {
            // Negative time shows as 0:00. For example, 3725 s gives h=1, m=2, s=5, so "1:02:05";
            // 125 s gives "2:05".
            int t = (int)Math.Max(0f, seconds);
            int h = t / 3600;
            int m = (t / 60) % 60;
            int s = t % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00")
                         : m + ":" + s.ToString("00");
        }
    }
}
