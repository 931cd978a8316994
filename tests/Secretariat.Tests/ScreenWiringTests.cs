/*
 * Finds by reflection every type argument T that a class in the view-model or Mvvm assembly
 * inherits through ScreenChangeMessage<T>, and asks the program container's view-model locator to
 * build each one. A result of the wrong type records the view model's name, and an exception
 * records its innermost message, so one run lists every failure.
 */
using System;
using System.Linq;
using Mvvm.Core;
using Secretariat.Core.ViewModel;
using Xunit;

[Collection("Program")]
public class ScreenWiringTests
{
    readonly ProgramFixture _program;

    public ScreenWiringTests(ProgramFixture program) => _program = program;

    [Fact]
    public void EveryScreenViewModel_IsBuiltByTheProgramContainer()
    {
        var screens = new[] { typeof(MainViewModel).Assembly, typeof(ScreenChangeMessage).Assembly }
            .SelectMany(a => a.GetTypes())
            .Select(t => t.BaseType)
            .Where(b => b is { IsGenericType: true } && b.GetGenericTypeDefinition() == typeof(ScreenChangeMessage<>))
            .Select(b => b.GetGenericArguments()[0]).Distinct().ToList();
        var locator = _program.Ioc.Get<IViewModelLocator>();
        var context = new ViewContext(nameof(ScreenWiringTests));

        var failed = screens.Select(vm =>
        {
            try { return vm.IsInstanceOfType(locator.GetFromKernel(vm, context)) ? null : vm.Name; }
            catch (Exception e) { return $"{vm.Name}: {e.GetBaseException().Message}"; }
        }).Where(f => f != null).ToList();

        ViewContextHub.CleanViewContext(this, context);
        // Requiring more than 20 screens keeps an empty reflection result from passing without
        // checking anything.
        Assert.True(screens.Count > 20);
        Assert.Empty(failed);
    }
}
