// Stand-in for the EvtaRio workspace server; see WorkspaceServer.cs.
using EvtaRio.Workspace.Stub;

await using var server = await WorkspaceServer.StartAsync(args);
await server.WaitForShutdownAsync();
