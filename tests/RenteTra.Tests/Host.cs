using Grasshopper2.Components;

// Components share static state (the atoms list, the console), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives components as the node editor does: set inputs, solve once, read outputs and messages.
/// </summary>
static class Host
{
    /// <summary>Sets the given inputs (an array sets a list) and solves once.</summary>
    public static T Run<T>(this T component, params (int index, object value)[] inputs) where T : Component
    {
        foreach (var (index, value) in inputs)
            component.Parameters.Input(index).SetValues(value is Array list ? list.Cast<object>() : [value]);
        component.Solve();
        return component;
    }

    public static T Out<T>(this Component component, int index) => component.Parameters.Output<T>(index).Items.Single();

    public static IReadOnlyList<T> Outs<T>(this Component component, int index) => component.Parameters.Output<T>(index).Items;

    public static string Errors(this Component component) => Text(component, MessageLevel.Error);

    public static string Warnings(this Component component) => Text(component, MessageLevel.Warning);

    static string Text(Component component, MessageLevel level) =>
        string.Join("\n", component.Messages.Where(m => m.Level == level).Select(m => m.Title + ": " + m.Text));
}
