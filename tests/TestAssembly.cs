// The tests share one agent pipe name, one stand-in API server and HKLM\SOFTWARE\ValnoRio: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
