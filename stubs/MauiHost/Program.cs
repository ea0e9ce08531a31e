// Stand-in for the platform's host: starts the app as the Windows and Android hosts do, prints the screen as
// numbered text and takes typed commands, one a line, from a terminal or piped from a file.
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;

var numbered = new List<Element>();
Ui.Start(VEHICLELOGAPP.MauiProgram.CreateMauiApp);
Console.WriteLine(Ui.Describe(numbered));
Ui.WaitIdle();
Print();

while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
        continue;
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + line.Trim());
    try
    {
        switch (parts[0])
        {
            case "quit":
                return;
            case "show":
                break;
            case "menu":
                foreach (var item in Ui.Menu())
                    Console.WriteLine($"  {item.Route}  ({item.Title})");
                continue;
            case "go":
                Ui.GoTo(parts[1]);
                break;
            case "tap":
                Ui.Tap(Numbered(parts[1]));
                break;
            case "type":
                Ui.Type((InputView)Numbered(parts[1]), parts.Length > 2 ? parts[2] : "");
                break;
            case "select":
                Ui.Select((CollectionView)Numbered(parts[1]), int.Parse(parts[2]) - 1);
                break;
            case "check":
                Ui.Check((CheckBox)Numbered(parts[1]));
                break;
            case "toggle":
                Ui.Toggle((Switch)Numbered(parts[1]));
                break;
            case "date":
                Ui.SetDate((DatePicker)Numbered(parts[1]), DateTime.ParseExact(parts[2], "yyyy-MM-dd", CultureInfo.InvariantCulture));
                break;
            case "slide":
                Ui.Slide((Slider)Numbered(parts[1]), double.Parse(parts[2], CultureInfo.InvariantCulture));
                break;
            case "answer":
                Ui.Answer(line.Trim()["answer".Length..].Trim());
                break;
            case "back":
                Ui.Back();
                break;
            case "wait":
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture)));
                Ui.WaitIdle();
                break;
            default:
                Console.WriteLine("Commands: show, menu, go ROUTE, tap N, type N TEXT, select N K, check N, toggle N, date N YYYY-MM-DD, slide N VALUE, answer TEXT, back, wait SECONDS, quit");
                continue;
        }
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
        Console.WriteLine("error: " + ex.Message);
    }
    Print();
}

Element Numbered(string text) =>
    int.TryParse(text, out var n) && n >= 1 && n <= numbered.Count ? numbered[n - 1] : throw new ArgumentException("No element numbered " + text);

void Print()
{
    while (Launcher.Opened.TryDequeue(out var opened))
        Console.WriteLine("opened: " + opened);
    Console.WriteLine(Dialog.Open is { } dialog ? dialog.ToString() : Ui.Describe(numbered));
}
