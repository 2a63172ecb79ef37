using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElnoNia.Tests
{
    /// <summary>
    /// One STA thread with a message loop for all tests; forms are created, shown and driven on it.
    /// </summary>
    internal static class Arayuz
    {
        static readonly SynchronizationContext baglam = Baslat();

        static SynchronizationContext Baslat()
        {
            SynchronizationContext ctx = null;
            var hazir = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                ctx = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(ctx);
                hazir.Set();
                Application.Run();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            hazir.Wait();
            return ctx;
        }

        /// <summary>Runs the body on the UI thread and waits for it.</summary>
        public static void Calistir(Func<Task> govde, int saniye = 180)
        {
            var tcs = new TaskCompletionSource<bool>();
            baglam.Post(async _ =>
            {
                try { await govde(); tcs.SetResult(true); }
                catch (Exception e) { tcs.SetException(e); }
            }, null);
            if (!tcs.Task.Wait(TimeSpan.FromSeconds(saniye))) throw new TimeoutException("UI gövdesi bitmedi");
            tcs.Task.GetAwaiter().GetResult();
        }

        public static async Task Bekle(Func<bool> kosul, int saniye = 90)
        {
            DateTime son = DateTime.Now.AddSeconds(saniye);
            while (!kosul())
            {
                if (DateTime.Now > son) throw new TimeoutException("Koşul gerçekleşmedi");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Handles the next modal window whose type name contains <paramref name="tur"/>: a timer on
        /// the UI thread, which also ticks inside ShowDialog's loop, hands it to islem and closes it.
        /// The returned list gets one entry (the window's caption) per handled window.
        /// </summary>
        public static List<string> Yakala(string tur, Action<Form> islem = null)
        {
            var yakalanan = new List<string>();
            var zaman = new System.Windows.Forms.Timer { Interval = 100 };
            zaman.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name.Contains(tur) && x.Visible);
                if (f == null) return;
                zaman.Stop();
                yakalanan.Add(f.Text + "\n" + MesajMetni(f));
                islem?.Invoke(f);
                if (!f.IsDisposed) f.Close();
                zaman.Dispose();
            };
            zaman.Start();
            return yakalanan;
        }

        /// <summary>The message of a MessageBox window (Mono keeps it in a string field).</summary>
        static string MesajMetni(Form f)
        {
            return string.Join("\n", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(a => a.FieldType == typeof(string)).Select(a => a.GetValue(f) as string).Where(s => s != null));
        }

        /// <summary>The window's themed button with this text, wherever it sits.</summary>
        public static ModernButton Buton(Control c, string metin)
        {
            foreach (Control alt in c.Controls)
            {
                if (alt is ModernButton b && b.Text == metin) return b;
                ModernButton ic = Buton(alt, metin);
                if (ic != null) return ic;
            }
            return null;
        }

        public static T Alan<T>(object o, string ad)
        {
            return (T)o.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static void AlanYaz(object o, string ad, object deger)
        {
            o.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, deger);
        }

        public static object Cagir(object o, string ad, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == ad && x.GetParameters().Length == args.Length);
            try { return m.Invoke(o is Type ? null : o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}
