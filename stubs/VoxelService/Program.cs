// Stand-in for the Voxel 2 service, started for people:
// dotnet run --project stubs/VoxelService -- --urls http://127.0.0.1:5080
await VoxelService.VoxelServiceApp.Build(args).RunAsync();
