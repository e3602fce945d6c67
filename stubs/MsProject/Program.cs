// Stands in for Microsoft Project: the program. It opens a project (a new empty "Project1", or the files of the
// stand-in's own format named on the command line, the last one active), loads the add-in as Office does (creates its COM-visible
// entry class, asks it for its ribbon XML, calls onLoad and OnConnection with the Application) and runs the
// WinForms message loop. Its console shows the belnotro tab as the ribbon would, asking the callbacks named in
// the XML, and presses a control by calling its onAction callback by name.
//   tab                  list the tab's controls
//   press <controlId>    press a control (a toggle button flips)
//   rename <id> <name>   rename the task in row <id> of the active project, as a person would in the grid
//   quit                 shut the add-in down and exit
namespace Belnotro.Stubs.MsProject;

using System.Reflection;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using WinForms = System.Windows.Forms;

internal static class Program
{
	[STAThread]
	private static int Main(string[] args)
	{
		var app = new StandInApp();
		foreach (var file in args) app.FileOpenEx(file);
		if (args.Length == 0) app.NewProject();

		// Console commands are read on a background thread and run on this (the UI) thread, as ribbon clicks are.
		var ui = new WinForms.Control();
		_ = ui.Handle;
		var ribbon = new RibbonHost(new Belnotro.Connector.AddIn.Connect());
		ribbon.Load(app);
		Console.WriteLine($"MS Project stand-in: \"{app.ActiveProject.Name}\" is open; the add-in is loaded.");
		Console.WriteLine("Commands: tab | press <controlId> | rename <id> <name> | quit");

		var reader = new Thread(() =>
		{
			string? line;
			while ((line = Console.ReadLine()) is not null)
			{
				var command = line.Trim();
				if (command.Length > 0) ui.BeginInvoke(new Action(() => Run(app, ribbon, command)));
			}
		}) { IsBackground = true };
		reader.Start();

		WinForms.Application.Run();
		// The add-in's own background work (the hub link) must not keep the process alive.
		Environment.Exit(0);
		return 0;
	}

	private static void Run(StandInApp app, RibbonHost ribbon, string command)
	{
		var parts = command.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
		try
		{
			switch (parts[0])
			{
				case "tab":
					ribbon.List(Console.Out);
					break;
				case "press" when parts.Length == 2:
					ribbon.Press(parts[1].Trim());
					ribbon.List(Console.Out);
					break;
				case "rename" when parts.Length == 2 && parts[1].Split(new[] { ' ' }, 2) is [var id, var name]:
					app.ActiveProject.Tasks.get_Item(int.Parse(id)).Name = name.Trim();
					Console.WriteLine($"Task {id} renamed to \"{name.Trim()}\".");
					break;
				case "quit":
					ribbon.Unload();
					WinForms.Application.ExitThread();
					break;
				default:
					Console.WriteLine("Commands: tab | press <controlId> | rename <id> <name> | quit");
					break;
			}
		}
		catch (Exception ex) { Console.WriteLine($"{command}: {ex.GetBaseException().Message}"); }
	}
}

/// <summary>
/// The ribbon side of the host for one add-in: reads the belnotro tab's controls from the add-in's customUI XML
/// and calls their callbacks by name on the add-in object, with the Office callback signatures.
/// </summary>
public sealed class RibbonHost
{
	private readonly object _addIn;
	private readonly List<XElement> _controls = new();
	private Array _custom = Array.Empty<object>();

	public RibbonHost(object addIn) => _addIn = addIn;

	/// <summary>Reads the ribbon XML, calls onLoad with the ribbon, then OnConnection and OnStartupComplete.</summary>
	public void Load(StandInApp app)
	{
		var xml = XDocument.Parse(((IRibbonExtensibility)_addIn).GetCustomUI("Microsoft.Project.Project"));
		var tab = xml.Descendants().First(e => e.Name.LocalName == "tab" && (string?)e.Attribute("id") == "belnotro");
		_controls.AddRange(tab.Descendants().Where(e => e.Name.LocalName is "button" or "toggleButton"));
		if ((string?)xml.Root!.Attribute("onLoad") is { } onLoad) Call(onLoad, new RibbonUI());
		var extensibility = (IDTExtensibility2)_addIn;
		extensibility.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null!, ref _custom);
		extensibility.OnStartupComplete(ref _custom);
	}

	public void Unload()
	{
		var extensibility = (IDTExtensibility2)_addIn;
		extensibility.OnBeginShutdown(ref _custom);
		extensibility.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
	}

	/// <summary>One line per control: id, kind, label, and whether it is hidden or pressed.</summary>
	public void List(TextWriter output)
	{
		output.WriteLine("belnotro tab:");
		foreach (var control in _controls)
		{
			var id = (string)control.Attribute("id")!;
			var line = $"  {id,-14}{"[" + control.Name.LocalName + "]",-15}{Get<string>(control, "getLabel", "label")}";
			if (control.Name.LocalName == "toggleButton") line += Get<bool>(control, "getPressed", "pressed") ? "  (pressed)" : "  (not pressed)";
			if (!Get(control, "getVisible", "visible", true)) line += "  (hidden)";
			output.WriteLine(line);
			if (Get<string>(control, "getSupertip", "supertip") is { Length: > 0 } tip) output.WriteLine($"  {"",-29}{tip}");
		}
	}

	/// <summary>Presses a control: its onAction callback, with the new pressed state for a toggle button.</summary>
	public void Press(string id)
	{
		var control = _controls.FirstOrDefault(c => (string?)c.Attribute("id") == id) ?? throw new ArgumentException($"no control {id} on the tab");
		var action = (string?)control.Attribute("onAction") ?? throw new InvalidOperationException($"{id} has no onAction");
		if (!Get(control, "getVisible", "visible", true)) throw new InvalidOperationException($"{id} is hidden");
		if (control.Name.LocalName == "toggleButton") Call(action, new RibbonControl(id), !Get<bool>(control, "getPressed", "pressed"));
		else Call(action, new RibbonControl(id));
	}

	/// <summary>A property from its callback when the XML names one, else from its static attribute.</summary>
	private T Get<T>(XElement control, string callback, string attribute, T fallback = default!)
	{
		if ((string?)control.Attribute(callback) is { } name)
			return (T)Call(name, new RibbonControl((string)control.Attribute("id")!))!;
		if ((string?)control.Attribute(attribute) is not { } text) return fallback;
		return typeof(T) == typeof(bool) ? (T)(object)bool.Parse(text) : (T)(object)text;
	}

	private object? Call(string method, params object[] args)
	{
		var target = _addIn.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance)
			?? throw new MissingMethodException(_addIn.GetType().Name, method);
		try { return target.Invoke(_addIn, args); }
		catch (TargetInvocationException ex) { throw ex.InnerException!; }
	}

	private sealed class RibbonControl : IRibbonControl
	{
		public RibbonControl(string id) => Id = id;

		public string Id { get; }

		public string Tag => "";
	}

	/// <summary>The ribbon as onLoad hands it over: an invalidation re-queries the callbacks the next time the tab shows.</summary>
	private sealed class RibbonUI : IRibbonUI
	{
		public void Invalidate() { }

		public void InvalidateControl(string ControlID) { }
	}
}
