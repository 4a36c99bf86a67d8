/*
 * Tests QuestionDocxParser on documents written one paragraph per line with 【题目】 and 【答案】 markers.
 * It checks question and answer counts, errors and the paper type the parser picks (answers after
 * each question, or all answers after the questions), plus the error for a file with no question
 * marker.
 */
using EasyGeneratePaper.Services.Dtos;
using EasyGeneratePaper.Services.Implementations;

namespace EasyGeneratePaper.Tests.Services;

public sealed class QuestionDocxParserTests : IDisposable
{
    private readonly ServicesHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Parse_CountsQuestionsAndAnswers_AndTellsPaperType()
    {
        var parser = _host.Get<QuestionDocxParser>();

        // The heading "一、选择题" comes before the first marker; the assertion on the first segment
        // shows it is left out while the option line is joined with "\n".
        var eachAfter = parser.Parse(_host.WriteDocx("each.docx",
            "一、选择题", "【题目】1+1=?", "A. 1  B. 2", "【答案】B", "【题目】2+2=?", "【答案】4"));
        Assert.Empty(eachAfter.Errors);
        Assert.Equal(2, eachAfter.QuestionCount);
        Assert.Equal(2, eachAfter.AnswerCount);
        Assert.Equal(QuestionPaperType.AnswerAfterEachQuestion, eachAfter.PaperType);
        Assert.Equal("1+1=?\nA. 1  B. 2", eachAfter.Segments[0].QuestionText);

        var atEnd = parser.Parse(_host.WriteDocx("end.docx",
            "【题目】1+1=?", "【题目】2+2=?", "【题目】3+3=?", "【答案】2", "【答案】4"));
        Assert.Equal(3, atEnd.QuestionCount);
        Assert.Equal(2, atEnd.AnswerCount);
        Assert.Equal(QuestionPaperType.AnswersAtEnd, atEnd.PaperType);
        Assert.Single(atEnd.Errors);
    }

    [Fact]
    public void Parse_FileWithoutQuestions_ReportsError()
    {
        var result = _host.Get<QuestionDocxParser>().Parse(_host.WriteDocx("none.docx", "一段普通文字"));

        Assert.Equal(0, result.QuestionCount);
        Assert.Contains(result.Errors, e => e.Contains("未找到【题目】"));
    }
}
