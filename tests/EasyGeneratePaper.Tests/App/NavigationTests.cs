/*
 * Checks that every menu entry, the home item first and then each item of each group, opens the
 * view model its key maps to, sets the breadcrumb and marks the entry selected.
 */
using EasyGeneratePaper.App.Services;
using EasyGeneratePaper.App.ViewModels;

namespace EasyGeneratePaper.Tests.App;

[Collection("App")]
public sealed class NavigationTests : IDisposable
{
    private readonly AppHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void NavigateTo_EachMenuKey_ShowsItsViewModelAndBreadcrumb()
    {
        var main = _host.Get<MainWindowViewModel>();
        var navigation = _host.Get<INavigationService>();
        var pages = main.NavigationGroups
            .SelectMany(group => group.Items.Select(item => (item, Breadcrumb: $"{group.Title} / {item.Title}")))
            .Prepend((main.HomeItem, "首页"))
            .ToList();
        // Home plus the group items; adding or removing a menu entry makes this fail until the
        // count is changed.
        Assert.Equal(12, pages.Count);

        // As MainWindow does when it opens.
        foreach (var (item, _) in pages)
        {
            navigation.RegisterPage(item.PageKey, MainWindowViewModel.GetPageViewModelType(item.PageKey));
        }

        foreach (var (item, breadcrumb) in pages)
        {
            navigation.NavigateTo(item.PageKey);
            // The expected breadcrumb is the group title and item title, or the home title for the
            // home item.
            Assert.IsType(MainWindowViewModel.GetPageViewModelType(item.PageKey), main.CurrentPage);
            Assert.Equal(breadcrumb, main.Breadcrumb);
            Assert.True(item.IsSelected);
        }
    }
}
