/*
 * Checks that the auto-add-identifier service will not replace an existing output file unless
 * overwrite is set. The test expects an IOException with the file at BuildOutputPath unchanged,
 * then reruns with overwrite and expects one question marker and one answer marker for the
 * one-question document.
 */
using EasyGeneratePaper.Services.Abstractions;

namespace EasyGeneratePaper.Tests.Services;

public sealed class AutoAddIdentifierTests : IDisposable
{
    private readonly ServicesHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Process_WithoutOverwrite_KeepsExistingOutputFile()
    {
        var service = _host.Get<IAutoAddIdentifierService>();
        var source = _host.WriteDocx("paper.docx", "1、1+1=?", "答案：2");
        var output = service.BuildOutputPath(source, _host.Root);
        File.WriteAllText(output, "the user's own file");

        await Assert.ThrowsAsync<IOException>(() => service.ProcessAsync(source, _host.Root, overwrite: false));
        Assert.Equal("the user's own file", File.ReadAllText(output));

        var result = await service.ProcessAsync(source, _host.Root, overwrite: true);
        Assert.Equal((1, 1), (result.QuestionMarkerCount, result.AnswerMarkerCount));
    }
}
