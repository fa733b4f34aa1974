using Skipper.Core;
using Skipper.Core.Actions;
using Skipper.Core.Helper;
using Skipper.Core.Models;
using Skipper.Core.Runtime;

namespace Skipper.Tests;

public class CoreLibraryTests
{
    [Fact]
    public void BindingTextParsesAndWritesBack()
    {
        const string text = "$Binding path=navigation.speedOverGround,format='0,0',unit=kn,offset=1.5,multiply=2,dontconvert=true,source=gps";
        Assert.True(BindingInfo.Parse(text, out var info));
        Assert.Equal("navigation.speedOverGround", info.Path);
        Assert.Equal("0,0", info.NumberFormat);
        Assert.Equal(1.5, info.Offset);
        Assert.Equal(2, info.Multiply);
        Assert.True(info.DontConvert);
        Assert.True(BindingInfo.Parse(info.ToString(), out var again));
        Assert.Equal(info, again);
        Assert.False(BindingInfo.Parse("navigation.speedOverGround", out var none));
        Assert.True(none.IsEmpty);

        var skInfo = "$Binding path=a.b, multiply=2, converter=x=y".ParseBindingInfo()!;
        Assert.Equal("a.b", skInfo.Path);
        Assert.Equal(2, skInfo.FormatOptions.Multiply);
        Assert.Equal("x=y", skInfo.Converter);

        var arguments = "min=0,label='it''s, here',max=9".ParseArgumentString();
        Assert.Equal(new[] { "0", "it's, here", "9" }, new[] { arguments["min"], arguments["label"], arguments["max"] });
        // An empty value, and a segment without '=' after a pair.
        Assert.Equal(new Dictionary<string, string> { ["min"] = "", ["max"] = "9", ["label"] = "" }, "min=,max=9,orphan,label=".ParseArgumentString());
    }

    private class TestRuntime(Dictionary<string, object?> values) : RuntimeContext
    {
        public override void SetProperty(string key, string property, object? value) { }
        public override object? GetBinding(BindingInfo key) => values.GetValueOrDefault(key.Path);
    }

    private class RecordingAction(Dictionary<string, string> args) : ActionDefinition(args)
    {
        public static readonly List<string> Runs = new();
        public override string Description => "Records its name.";
        protected override void OnDescribeProperties() => DescribeProperty<string>("name", "Name to record");
        public string Name { get => this["name"]; set => this["name"] = value; }
        public override Task Run()
        {
            lock (Runs) Runs.Add(Name);
            return Task.CompletedTask;
        }
    }

    static CoreLibraryTests() => ActionDefinition.RegisterActionType("record", a => new RecordingAction(a));

    private static ExecutionContext NewContext() => new ExecutionContext()
        .RegisterInstruction<IfExecution>("if", (i, c) => IfExecution.FromInstruction(i, c.Create)!)
        .RegisterInstruction<InRangeExecution>("inrange", (i, c) => InRangeExecution.FromInstruction(i, c.Create)!)
        .RegisterInstruction<BreakExecution>("break", (i, c) => BreakExecution.FromInstruction(i, c)!)
        .RegisterInstruction<ActionExecution>("action", (i, c) => ActionExecution.FromInstruction(i));

    [Fact]
    public async Task InstructionScriptRunsConditionsAndStopsAtBreak()
    {
        const string script = "if('$Binding path=speed' GreaterThan 5);action('type=record;name=fast')\n" +
                              "if('$Binding path=speed' GreaterThan 5);if('$Binding path=depth' GreaterThan 5);action('type=record;name=deep')\n" +
                              "if('$Binding path=speed' LessThan 5);action('type=record;name=slow')\n" +
                              "inrange('$Binding path=depth' InRange [1;10])\n" +
                              "action('type=record;name=it''s before')\n" +
                              "break()\n" +
                              "action('type=record;name=after')";
        var instructions = new InstructionsReader().ReadInstructions(script.ToCharArray()).ToList();
        Assert.Equal(7, instructions.Count);

        // The run uses the context it is given, not the one the script was initialized with.
        var runtime = new TestRuntime(new() { ["speed"] = 7.5, ["depth"] = 4.0 });
        var context = NewContext();
        context.Initialize(instructions, new TestRuntime(new()));
        string[] names = ["fast", "slow", "deep", "it's before", "after"];
        lock (RecordingAction.Runs) RecordingAction.Runs.RemoveAll(names.Contains);
        await context.RunAsync(runtime);

        lock (RecordingAction.Runs)
            Assert.Equal(new[] { "fast", "it's before" }, RecordingAction.Runs.Where(names.Contains));
        Assert.True(runtime.IsStopped);
    }

    [Fact]
    public void InstructionErrorsAreReported()
    {
        var reader = new InstructionsReader();
        Assert.Throws<ArgumentException>(() => NewContext().Create(reader.ReadInstructions("unknown(1)".ToCharArray()).Single()));
        Assert.Throws<ArgumentException>(() => NewContext().Create(reader.ReadInstructions("if('$Binding path=a' bigger 5)".ToCharArray()).Single()));
        var error = Assert.Throws<Exception>(() => reader.ReadInstructions("action('x')\ninrange('$Binding path=a' InRange [a;b])".ToCharArray()).ToList());
        Assert.Contains("'inrange' at line 2", error.Message);

        // A range followed by another argument keeps its upper bound.
        var arguments = reader.ReadInstructions("inrange('$Binding path=a' InRange [1;10] 'x')".ToCharArray()).Single().Arguments;
        Assert.Equal(10, Assert.IsType<Skipper.Core.Runtime.Range>(arguments[2]).Maximum);
        Assert.Equal("x", Assert.IsType<Text>(arguments[3]).Value);
        Assert.Equal("''", new TextArgumentDescriptor().Create(new Text()).ToString());
    }

    [Fact]
    public async Task ActionDefinitionRoundTripsAndRuns()
    {
        var action = ActionDefinition.FromString("type=record; name=round")!;
        Assert.IsType<RecordingAction>(action);
        Assert.Equal("type=record;name=round", action.ToString());
        Assert.Equal("name", Assert.Single(action.DescribeProperties(() => { })).Key);
        await action.Run();
        lock (RecordingAction.Runs) Assert.Contains("round", RecordingAction.Runs);

        Assert.IsType<RecordingAction>(ActionDefinition.FromString("type=record;name=round;"));
        Assert.Null(ActionDefinition.FromString("name=round"));
        Assert.Null(ActionDefinition.FromString("type=missing"));
        Assert.Null(ActionDefinition.FromString(" "));
    }

    private static PositionWithTimeSpeed At(DateTime time, double longitude, double speed = 5) =>
        new() { Time = time, Latitude = 54, Longitude = longitude, Speed = speed };

    [Fact]
    public void TrackIsSeparatedAtLongIdleGapAndMeasured()
    {
        var start = new DateTime(2026, 6, 1, 10, 0, 0, DateTimeKind.Utc);
        var positions = Enumerable.Range(0, 5).Select(i => At(start.AddSeconds(10 * i), 10 + i * 0.0005)).ToList();
        // Six minutes later and about 1.3 km further on: a new track.
        positions.AddRange(Enumerable.Range(0, 3).Select(i => At(start.AddMinutes(7).AddSeconds(10 * i), 10.02 + i * 0.0005, 2)));

        var tracks = TrackHelper.SeparateTracks(positions);

        Assert.Equal(2, tracks.Count);
        Assert.Equal(positions.Take(5), tracks[0].Positions);
        Assert.Equal(start.AddSeconds(40), tracks[0].FinishedDate);
        Assert.Equal(positions.Skip(5), tracks[1].Positions);
        Assert.Equal(start.AddMinutes(7), tracks[1].StartedDate);
        Assert.Equal((5.0, 2.0), (tracks[0].Average, tracks[1].Average));
        Assert.Empty(TrackHelper.SeparateTracks(new List<PositionWithTimeSpeed>()));

        // 4 legs of 0.0005 degrees of longitude at 54° north, about 32.7 m each; the jump to the
        // next track is in neither.
        Assert.InRange(TrackHelper.CalculateDistance(tracks[0]), 130, 132);
        Assert.Equal(TrackHelper.CalculateDistance(tracks[0]), tracks[0].Length, 6);

        var gpx = TrackHelper.GenerateGpxContent(tracks[0], false);
        Assert.Contains("<trkpt lat=\"54\" lon=\"10.001\">", gpx);
        Assert.Contains("<time>2026-06-01T10:00:40.0000000Z</time>", gpx);
    }

    [Fact]
    public void DouglasPeuckerKeepsOnlyDeviatingPoints()
    {
        var line = new List<Position>
        {
            new() { Latitude = 0, Longitude = 0 },
            new() { Latitude = 0.005, Longitude = 0.001 },
            new() { Latitude = 0.01, Longitude = 0.002 },
            new() { Latitude = 0, Longitude = 0.003 },
        };
        var simplified = TrackHelper.DouglasPeucker(line, 10);
        Assert.Equal(new[] { line[0], line[2], line[3] }, simplified);
    }
}
