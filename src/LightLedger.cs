/*
 * Accounts for light gained and spent during one day, per reason. Record adds each nonzero delta
 * to a whole-day total and to a per-second bucket in a 60-slot ring. Tick clears slots as play
 * time advances, so the ring covers the latest sixty seconds. Amount and Breakdown read either
 * view, and Csv writes a summary with invariant number formatting. Reset also rewinds the second
 * counter, so play time may restart from zero for a new day.
 */
using System;
using System.Globalization;
using System.Text;

namespace SelvoVio
{
    /// <summary>
    /// Дневной учёт прихода и расхода света по причинам. Итоги копятся за весь день,
    /// последние шестьдесят секунд хранятся в круговом массиве фиксированного размера.
    /// </summary>
    public sealed class LightLedger
    {
        /// <summary>
        /// Width of every per-reason array; Record rejects any LightReason outside 0..21.
        /// </summary>
        const int Reasons = 22;
        readonly double[] income = new double[Reasons];
        readonly double[] expense = new double[Reasons];
        readonly double[,] minuteIncome = new double[60, Reasons];
        readonly double[,] minuteExpense = new double[60, Reasons];
        /// <summary>
        /// The last second whose bucket has been cleared; -1 means none yet, so the first Tick
        /// clears bucket 0.
        /// </summary>
        long second = -1L;

        /// <summary>Свет на первое мгновение пробуждения этого дня.</summary>
        public double OpeningLight { get; private set; }

        public double TotalIncome { get; private set; }
        public double TotalExpense { get; private set; }
        /// <summary>
        /// Opening light plus net flow, written next to the light actually held by Csv.
        /// </summary>
        public double ExpectedLight { get { return OpeningLight + TotalIncome - TotalExpense; } }

        /// <summary>Очищает дневной счётчик и задаёт свет пробуждения.</summary>
        public void Reset(double startingLight)
        {
            Array.Clear(income, 0, income.Length);
            Array.Clear(expense, 0, expense.Length);
            Array.Clear(minuteIncome, 0, minuteIncome.Length);
            Array.Clear(minuteExpense, 0, minuteExpense.Length);
            OpeningLight = startingLight;
            TotalIncome = TotalExpense = 0d;
            second = -1L;
        }

        /// <summary>Обнуляет только корзины секунд, которые лежат в текущем круговом окне.</summary>
        public void Tick(double playTime)
        {
            // Negative times count as second 0. A time at or before the last cleared second
            // changes nothing, so going backwards does not wipe recent data.
            long s = (long)Math.Floor(Math.Max(0d, playTime));
            if (s <= second) return;
            // Only seconds not yet seen are cleared, and at most the last 60 of them. Moving from
            // second 5 to 8 clears buckets 6, 7 and 8; a jump from 5 to 500 clears just 441..500,
            // which already covers every slot.
            for (long time = Math.Max(second + 1L, s - 59L); time <= s; time++)
            {
                for (int reason = 0; reason < Reasons; reason++)
                {
                    minuteIncome[time % 60L, reason] = 0d;
                    minuteExpense[time % 60L, reason] = 0d;
                }
            }
            second = s;
        }

        /// <summary>Records a delta whose sign by itself determines income or expense.</summary>
        public void Record(LightReason reason, double delta, double playTime)
        {
            if (double.IsNaN(delta) || double.IsInfinity(delta))
                throw new ArgumentOutOfRangeException("delta");
            if ((int)reason < 0 || (int)reason >= Reasons)
                throw new ArgumentOutOfRangeException("reason");
            Tick(playTime);
            int r = (int)reason;
            // The bucket is the second modulo 60, so play time 125.7 lands in bucket 5.
            int bucket = (int)(second % 60L);
            if (delta > 0d)
            {
                income[r] += delta;
                minuteIncome[bucket, r] += delta;
                TotalIncome += delta;
            }
            else if (delta < 0d)
            {
                // Spending is stored as a positive amount, so a delta of -3 adds 3 to expense; a
                // delta of exactly 0 is recorded nowhere.
                expense[r] -= delta;
                minuteExpense[bucket, r] -= delta;
                TotalExpense -= delta;
            }
        }

        public double Amount(LightReason reason, bool incoming, bool recent = false)
        {
            // The recent view sums every ring slot as of the last Tick. Amount does not advance
            // time itself, so the window is only as fresh as the latest Tick or Record.
            if (!recent) return incoming ? income[(int)reason] : expense[(int)reason];
            double sum = 0d;
            for (int i = 0; i < 60; i++) sum += incoming ? minuteIncome[i, (int)reason] : minuteExpense[i, (int)reason];
            return sum;
        }

        public string Breakdown(bool incoming, bool recent)
        {
            StringBuilder b = new StringBuilder();
            double total = 0d;
            for (int r = 0; r < Reasons; r++)
            {
                double value = Amount((LightReason)r, incoming, recent);
                // Values under 0.005 would print as 0.0, so they are left out of both the lines
                // and the total.
                if (value < 0.005d) continue;
                total += value;
                b.Append(Name((LightReason)r)).Append(": ").Append(value.ToString("0.0")).AppendLine();
            }
            if (b.Length == 0)
                b.AppendLine("Пока нет");
            return b.Append("Всего: ").Append(total.ToString("0.0")).ToString();
        }

        /// <summary>Подписи причин для отчёта.</summary>
        public static string Name(LightReason r)
        {
            switch (r)
            {
                case LightReason.Lamp: return "Лампы";
                case LightReason.Orb: return "Осколки";
                case LightReason.Resonance: return "Тепло людей";
                case LightReason.Pizza: return "Пицца";
                case LightReason.Hearth: return "Очаги";
                case LightReason.Rescue: return "Спасение людьми";
                case LightReason.Respawn: return "Возвращение к очагу";
                case LightReason.Smolder: return "Тление";
                case LightReason.Aura: return "Аура";
                case LightReason.Shot: return "Выстрелы";
                case LightReason.Beam: return "Слитый луч";
                case LightReason.Flash: return "Вспышки";
                case LightReason.Guide: return "Проводник";
                case LightReason.Wake: return "Пробуждение людей";
                case LightReason.Heal: return "Лечение людей";
                case LightReason.FeedLamp: return "Свет лампам";
                case LightReason.FeedBus: return "Свет автобусу";
                case LightReason.FeedGenerator: return "Свет генератору";
                case LightReason.Enemy: return "Урон врагов";
                case LightReason.Decoy: return "Ложные огни";
                case LightReason.Debug: return "Отладка";
                default: return "Прочее";
            }
        }

        public string Csv(double playTime, double currentLight, int deaths)
        {
            // Ticking first brings the last-minute columns up to playTime.
            Tick(playTime);
            CultureInfo c = CultureInfo.InvariantCulture;
            StringBuilder b = new StringBuilder("metric,value\n");
            b.Append("seconds,").Append(playTime.ToString("0.00", c)).AppendLine();
            b.Append("opening_light,").Append(OpeningLight.ToString("0.000", c)).AppendLine();
            b.Append("current_light,").Append(currentLight.ToString("0.000", c)).AppendLine();
            b.Append("expected_light,").Append(ExpectedLight.ToString("0.000", c)).AppendLine();
            b.Append("deaths,").Append(deaths).AppendLine();
            b.AppendLine("reason,received,spent,received_last_minute,spent_last_minute");
            for (int i = 0; i < Reasons; i++)
            {
                LightReason r = (LightReason)i;
                // Reasons with no whole-day activity are skipped; the reason column holds the enum
                // name, not the label from Name.
                if (income[i] == 0d && expense[i] == 0d) continue;
                b.Append(r).Append(',').Append(income[i].ToString("0.000", c)).Append(',').Append(expense[i].ToString("0.000", c));
                b.Append(',').Append(Amount(r, true, true).ToString("0.000", c));
                b.Append(',').Append(Amount(r, false, true).ToString("0.000", c)).AppendLine();
            }
            return b.ToString();
        }
    }
}
