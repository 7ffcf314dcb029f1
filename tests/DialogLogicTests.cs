/*
 * Tests the dialog feature two ways: through Web.Call, as a client would, checking the JSON
 * envelope's data, error and ok fields; and through DialogLogic directly, with an explicit clock,
 * so that replacement and timeout can be checked at exact instants.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Xunit;

namespace FmFc.Tests;

public class DialogLogicTests
{
    /// <summary>
    /// An id becomes the "id" query parameter. The raw response text is parsed and its root
    /// returned.
    /// </summary>
    static JsonElement Call(string method, string path, string? body = null, string? id = null)
    {
        TestHost.Init();
        var q = id == null ? null : new Dictionary<string, string> { ["id"] = id };
        return JsonDocument.Parse(Web.Call(method, path, q, body)).RootElement;
    }

    /// <summary>
    /// Two has two buttons, "yes" with a label and "no" without one, and a 30 s timeout that the
    /// timing test relies on.
    /// </summary>
    const string Two = "{\"title\":\"继续？\",\"text\":\"t\",\"buttons\":[{\"key\":\"yes\",\"label\":\"是\"},{\"key\":\"no\"}],\"timeout\":30}";

    [Fact]
    public void A_dialog_is_answered_once_through_the_api_and_its_answer_read_back()
    {
        string id = Call("POST", "/api/dialog", Two).GetProperty("data").GetProperty("id").GetString()!;
        // Until the dialog is answered, its answer is JSON null.
        Assert.Equal(JsonValueKind.Null, Call("GET", "/api/dialog", id: id).GetProperty("data").GetProperty("answer").ValueKind);
        // A key the dialog does not have is refused with an error, and the dialog stays open.
        Assert.Equal("这个对话已经答过、被顶掉、超时了，或者没有这个按钮",
            Call("POST", "/api/dialog/answer", "{\"id\":\"" + id + "\",\"key\":\"maybe\"}").GetProperty("error").GetString());
        Assert.True(Call("POST", "/api/dialog/answer", "{\"id\":\"" + id + "\",\"key\":\"no\"}").GetProperty("ok").GetBoolean());
        // After "no" is accepted, a second answer returns ok false: a dialog takes only one
        // answer, and the read-back still holds "no".
        Assert.False(Call("POST", "/api/dialog/answer", "{\"id\":\"" + id + "\",\"key\":\"yes\"}").GetProperty("ok").GetBoolean());
        var answer = Call("GET", "/api/dialog", id: id).GetProperty("data").GetProperty("answer");
        Assert.Equal("answered", answer.GetProperty("state").GetString());
        Assert.Equal("no", answer.GetProperty("key").GetString());
        // An id that was never created gets an error rather than null data.
        Assert.Equal("没有这个对话：d0", Call("GET", "/api/dialog", id: "d0").GetProperty("error").GetString());
    }

    /// <summary>
    /// Each body breaks exactly one check: not JSON, no title, empty buttons, a duplicated key, and
    /// a timeout of 0. Only the start of each message is compared.
    /// </summary>
    [Theory]
    [InlineData("{", "body 不是 JSON")]
    [InlineData("{\"buttons\":[{\"key\":\"a\"}]}", "要有 title")]
    [InlineData("{\"title\":\"x\",\"buttons\":[]}", "要有 buttons")]
    [InlineData("{\"title\":\"x\",\"buttons\":[{\"key\":\"a\"},{\"key\":\"a\"}]}", "按钮 key 重复：a")]
    [InlineData("{\"title\":\"x\",\"buttons\":[{\"key\":\"a\"}],\"timeout\":0}", "timeout 要是正整数")]
    public void A_bad_body_is_refused_with_its_message(string body, string message)
    {
        Assert.StartsWith(message, Call("POST", "/api/dialog", body).GetProperty("error").GetString());
    }

    [Fact]
    public void A_newer_dialog_replaces_the_open_one_and_an_unanswered_one_times_out()
    {
        // Every call gets t0 or an offset from it, so the timeout is measured from this fixed
        // instant and not from the wall clock.
        var t0 = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        string first = DialogLogic.Create(DialogLogic.Parse(Two), t0);
        // Creating a second dialog while the first is open replaces the first, so answering the
        // first then fails.
        string second = DialogLogic.Create(DialogLogic.Parse(Two), t0);
        Assert.False(DialogLogic.Answer(first, "yes", t0));
        Assert.Contains("replaced", DialogLogic.Get(first, t0)!.ToString());
        // At 29 s the second dialog is still open with no answer. At exactly 30 s it reads as
        // timed out, can no longer be answered, and no dialog is open.
        Assert.Null(DialogLogic.Get(second, t0.AddSeconds(29)));
        Assert.Contains("timeout", DialogLogic.Get(second, t0.AddSeconds(30))!.ToString());
        Assert.False(DialogLogic.Answer(second, "yes", t0.AddSeconds(30)));
        Assert.Null(DialogLogic.Open(t0.AddSeconds(30)));
    }
}
