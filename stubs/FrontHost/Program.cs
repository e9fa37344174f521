// Stand-in of the front program: a console where typed commands do what a cashier does.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace FrontHost
{
    public static class Program
    {
        private const string Help = @"Commands (an order is named by its number):
  order NAME:PRICE[:AMOUNT[:TAX%]] ...  create an order with items (_ in a name is a space)
  bill N                 print the bill (plug-ins add to its footer)
  cancelbill N           cancel the bill
  addpay N TYPE [SUM]    add a payment of TYPE (CollectData, then OnPaymentAdded; _ in a TYPE is a space)
  pay N                  pay the order's payments (silently where the plug-in can) and close it
  paysilent N TYPE       pay the order's TYPE payment silently
  return N TYPE          return the order's TYPE payment (emergency cancel: 'return N TYPE emergency' silently,
                         'return N TYPE cancel' at the cashier's screen; 'return N TYPE silent' without a screen)
  cash N                 close the order, paying the rest in cash
  close N                close the order with its payments as they stand (cash cheque, cheque tasks)
  delpay N TYPE          delete the order's TYPE payment (the plug-in is told first)
  storno N               storno the closed order (a plug-in may refuse it)
  delete N               delete the order
  session                open the cafe session
  screen NAME [N]        switch screen ('pay' is the payment screen of order N, 'order' its edit screen, locked till the next)
  shift                  open the cash register's session (cheque-task processors' open-session hooks)
  button [CAPTION]       press a plug-in menu button (no caption: list them)
  culture NAME [UINAME]  change the front's culture, e.g. 'culture fr-FR'
  answer TEXT ...        the cashier's next answers to popups, in order (an item's index or text, or what is typed)
  op SERVICE OPERATION ARG   call an external operation (ARG: an order number is turned into its id)
  guestpays SERVICE N|ID     the guest pays at the service (an order number or the service's payment id)
  guestcancels SERVICE N|ID  the guest cancels the payment at the service
  orders | types | messages | printed | plugins | help | quit";

        public static void Main(string[] args)
        {
            Host.Start();
            // Started by tests with ExecuteAssembly (so that the plug-ins' settings are read from this exe's config): no console.
            if (args.Contains("--no-console")) return;
            Console.WriteLine("FrontHost started. " + Host.Plugins.Count + " plug-in(s) running, " + Host.PluginErrors.Count + " failed to start (see 'plugins'). Type 'help'.");
            while (true)
            {
                Console.Write("> ");
                var line = Console.ReadLine();
                if (line == null) break;
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    Console.WriteLine(Run(words));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message);
                }
            }
            // Not Environment.Exit: Mono's waits for every thread to stop, and a plug-in's serial display reader
            // never returns from SerialPort.ReadLine while its port is open. The log is written line by line.
            _exit(0);
        }

        [DllImport("libc")]
        private static extern void _exit(int status);

        private static string OrderIdOf(string word) =>
            int.TryParse(word, out _) ? Cashier.FindOrder(word).Id.ToString() : word;

        /// <summary>An order's number is turned into its id; any other word (a service's payment id, a number too) is handed on.</summary>
        private static string GuestReferenceOf(string word)
        {
            lock (Host.Operations.Sync)
                return Host.Operations.Orders.FirstOrDefault(o => o.Number.ToString() == word)?.Id.ToString() ?? word;
        }

        public static string Run(string[] w)
        {
            var ops = Host.Operations;
            switch (w[0])
            {
                case "order":
                    var created = Cashier.CreateOrder(w.Skip(1).ToArray());
                    return $"order {created.Number} ({created.Id}) sum {created.ResultSum}";
                case "bill":
                    return Cashier.PrintBill(Cashier.FindOrder(w[1])).ToString();
                case "cancelbill":
                    Cashier.CancelBill(Cashier.FindOrder(w[1]));
                    return "bill cancelled";
                case "addpay":
                    var item = Cashier.AddPayment(Cashier.FindOrder(w[1]), w[2], w.Length > 3 ? decimal.Parse(w[3], CultureInfo.InvariantCulture) : (decimal?)null);
                    return $"payment {item.Type.Name} {item.Sum}";
                case "pay":
                    return Cashier.Pay(Cashier.FindOrder(w[1])).ToString();
                case "paysilent":
                    Cashier.PaySilently(Cashier.FindOrder(w[1]), w[2]);
                    return "paid";
                case "return":
                    if (w.Length > 3 && w[3] == "silent")
                        Cashier.ReturnPaymentSilently(Cashier.FindOrder(w[1]), w[2]);
                    else
                        Cashier.ReturnPayment(Cashier.FindOrder(w[1]), w[2], w.Length > 3 && (w[3] == "emergency" || w[3] == "cancel"), w.Length < 4 || w[3] != "cancel");
                    return "returned";
                case "cash":
                    return Cashier.CloseWithCash(Cashier.FindOrder(w[1])).ToString();
                case "close":
                    return Cashier.Close(Cashier.FindOrder(w[1])).ToString();
                case "delpay":
                    Cashier.DeletePayment(Cashier.FindOrder(w[1]), w[2]);
                    return "payment deleted";
                case "storno":
                    Cashier.Storno(Cashier.FindOrder(w[1]));
                    return "storned";
                case "delete":
                    Cashier.Delete(Cashier.FindOrder(w[1]));
                    return "deleted";
                case "session":
                    Cashier.OpenCafeSession();
                    return "cafe session opened";
                case "screen":
                    Cashier.SwitchScreen(w[1], w.Length > 2 ? Cashier.FindOrder(w[2]) : null);
                    return "screen " + w[1];
                case "shift":
                    Cashier.OpenCashRegisterSession();
                    return "cash register session opened";
                case "button":
                    if (w.Length == 1)
                        lock (ops.Sync) return string.Join(Environment.NewLine, ops.PluginMenuButtons.Keys);
                    Cashier.PressPluginButton(string.Join(" ", w.Skip(1)));
                    return "pressed";
                case "culture":
                    Cashier.ChangeCulture(new CultureInfo(w[1]), new CultureInfo(w.Length > 2 ? w[2] : w[1]));
                    return "culture " + CultureInfo.DefaultThreadCurrentCulture?.Name;
                case "op":
                    return "result: " + Cashier.CallExternalOperation(w[1], w[2], w.Length > 3 ? OrderIdOf(string.Join(" ", w.Skip(3))) : "");
                case "answer":
                    lock (ViewManager.Answers)
                        foreach (var answer in w.Skip(1)) ViewManager.Answers.Enqueue(answer);
                    return "answers queued";
                case "guestpays":
                    return Host.Services[w[1]].GuestPays(GuestReferenceOf(w[2]));
                case "guestcancels":
                    return Host.Services[w[1]].GuestCancels(GuestReferenceOf(w[2]));
                case "orders":
                    lock (ops.Sync)
                        return string.Join(Environment.NewLine, ops.Orders.Select(o =>
                            $"order {o.Number} {o.Status} sum {o.ResultSum} payments: " + string.Join(", ", o.PaymentItems.Select(p => $"{p.Type.Name} {p.Sum}{(p.IsProcessed ? " processed" : "")}{(p.IsPrepay ? " prepay" : "")}"))));
                case "types":
                    lock (ops.Sync) return string.Join(Environment.NewLine, ops.PaymentTypes.Select(t => t.Name + (t.PaymentSystemKey != null ? " (" + t.PaymentSystemKey + ")" : "")));
                case "messages":
                    lock (ops.Messages) return string.Join(Environment.NewLine, ops.Messages);
                case "printed":
                    return string.Join(Environment.NewLine, ops.ReceiptPrinter.Printed.Concat(ops.ReportPrinter.Printed).Select(d => d.ToString()));
                case "plugins":
                    return string.Join(Environment.NewLine, Host.Plugins.Keys.Select(k => k + ": running")
                        .Concat(Host.PluginErrors.Select(e => e.Key + ": constructor threw " + e.Value.GetType().Name + ": " + e.Value.Message)));
                case "help":
                    return Help;
                default:
                    return "unknown command; type 'help'";
            }
        }
    }
}
