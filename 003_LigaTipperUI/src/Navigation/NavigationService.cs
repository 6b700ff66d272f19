/*
 * Resolves pages from the dependency-injection container and shows them in a WPF Frame. SetFrame
 * must be called first; until then each Navigate call does nothing, although Navigate<TPage> still
 * resolves the page.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace LigaTipper.UI.Navigation;

public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private Frame? _frame;

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void SetFrame(Frame frame)
    {
        _frame = frame;
    }

    public void Navigate<TPage>() where TPage : Page
    {
        var page = _serviceProvider.GetRequiredService<TPage>();
        _frame?.Navigate(page);
    }

    public void Navigate(Page page)
    {
        _frame?.Navigate(page);
    }
}
