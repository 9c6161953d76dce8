// Stand-in for the Callero backend (see StubBackend): `dotnet run -- --urls http://127.0.0.1:5080`.
using VelreFen.Stubs.Backend;

await using var stub = await StubBackend.StartAsync(args);
Console.WriteLine("Callero stand-in backend listening on " + stub.BaseAddress);
await stub.WaitForShutdownAsync();
