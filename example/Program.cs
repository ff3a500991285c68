using Peldera.Example;

// One short example per runnable library: dotnet run --project example -- <job> <args>
var jobs = new Dictionary<string, Func<string[], Task>>
{
    ["infra"] = InfraJob.RunAsync,
    ["json"] = JsonJob.RunAsync,
    ["apm"] = ApmJob.RunAsync,
    ["distributed"] = DistributedJob.RunAsync,
    ["s3"] = S3Job.RunAsync,
    ["kafka"] = KafkaJob.RunAsync,
    ["gradle"] = GradleJob.RunAsync,
};

if (args.Length == 0 || !jobs.TryGetValue(args[0], out var job))
{
    Console.WriteLine($"usage: <job> <args>, job one of: {string.Join(", ", jobs.Keys)}");
    return 1;
}

await job(args[1..]);
return 0;
