// The start: does the two hosts' part through the stand-ins in stubs/.
// Usage: dotnet run --project examples/Start -- TRfem TRfem_LicenseStatus TRfem_NativeLoaderDiagnostic
using Grasshopper2.Components;
using Rhino.Geometry;
using RenteTra;

// The CAD program loads the plug-in (the module initializer runs first) and runs the named commands.
Rhino.PlugIns.PlugIn.Load(new TRfem(), out _);
// TRfem writes its welcome from a background task while the host's command line stays open.
Thread.Sleep(200);
foreach (var name in args)
{
    Console.WriteLine($"--- command {name}");
    Console.WriteLine($"--- {name}: {Rhino.Commands.Command.Run(name, typeof(TRfem).Assembly)}");
}

// Grasshopper 2 creates the plug-in info and finds every component in the assembly.
var info = new RenteTraPlugInInfo();
Console.WriteLine($"--- plug-in {info.Nomen.Name} {info.Version} by {info.Author}");
foreach (var type in typeof(TRfem).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Component)) && !t.IsAbstract).OrderBy(t => t.Name))
{
    var component = (Component)Activator.CreateInstance(type);
    Console.WriteLine($"  {component.Nomen.Name} ({component.Nomen.Section})");
}

// A small 2D definition: PlanarMesher on a 2 x 1 rectangle cut in two halves, a seed point and so a
// material in each, boundary conditions from a cold and a hot curve, then Solver 2D.
var rectangle = new Polyline([new(0, 0, 0), new(2, 0, 0), new(2, 1, 0), new(0, 1, 0), new(0, 0, 0)]);
var mesher = new PlanarMesher();
mesher.Parameters.Input<Polyline>(0).Set(rectangle);
mesher.Parameters.Input<Polyline>(1).Set(new Polyline([new(1, 0, 0), new(1, 1, 0)]));
mesher.Parameters.Input<Point3d>(2).Set([new Point3d(0.5, 0.5, 0), new Point3d(1.5, 0.5, 0)]);
mesher.Solve();

var boundary = new ApplyBoundaryConditions2D();
boundary.Parameters.Input<Mesh>(0).Set(mesher.Parameters.Output<Mesh>(1).Items);
boundary.Parameters.Input<Curve>(1).Set(new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 1, 0)));
boundary.Parameters.Input<Curve>(2).Set(new LineCurve(new Point3d(2, 0, 0), new Point3d(2, 1, 0)));
boundary.Parameters.Input<double>(3).Set(0.01);
boundary.Solve();

var solver2D = new Solver2D();
solver2D.Parameters.Input<Mesh>(0).Set(boundary.Parameters.Output<Mesh>(0).Items);
solver2D.Parameters.Input<double>(1).Set([1.0, 1.0]);
solver2D.Solve();
Report(solver2D);
Console.WriteLine("--- temperatures: " + string.Join(" ", solver2D.Parameters.Output<double>(0).Items.Select(u => u.ToString("0.###"))));
Console.WriteLine("--- cumulative fluxes: " + string.Join(" ", solver2D.Parameters.Output<double>(6).Items.Select(q => q.ToString("0.###"))));

// A 3D definition: Box TRMesh into Solver, which stops at the licence check.
var box = new ConstructStructuredTRfem();
box.Solve();
var solver = new Solver();
solver.Parameters.Input<Mesh>(0).Set(box.Parameters.Output<Mesh>(0).Items);
solver.Solve();
Report(solver);

static void Report(Component component)
{
    Console.WriteLine($"--- {component.Nomen.Name}:");
    foreach (var message in component.Messages)
        Console.WriteLine($"  {message.Level} {message.Title}: {message.Text}");
}
