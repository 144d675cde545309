// Stand-in for FarLands (ru.ivest.farlands): its distant buildings, whose tile cache is opened
// lazily by a closure over the constructor's arguments. Written in IL for the compiler-made names
// (<>c__DisplayClass85_1, <.ctor>b__4); the build adds this file to the compiled C# (FarLands.csproj).
.class public auto ansi sealed beforefieldinit FarLands.FarBuildings extends [System.Runtime]System.Object
{
  .field private initonly class [System.Runtime]System.Lazy`1<class FarLands.TileStore`1<class FarLands.BuildingCell>> store

  .class nested private auto ansi sealed beforefieldinit '<>c__DisplayClass85_1' extends [System.Runtime]System.Object
  {
    .custom instance void [System.Runtime]System.Runtime.CompilerServices.CompilerGeneratedAttribute::.ctor() = ( 01 00 00 00 )
    .field public string path
    .field public string identity
    .field public int32 seed
    .field public int64 uid

    .method public hidebysig specialname rtspecialname instance void .ctor() cil managed
    {
      .maxstack 8
      ldarg.0
      call instance void [System.Runtime]System.Object::.ctor()
      ret
    }

    .method assembly hidebysig instance class FarLands.TileStore`1<class FarLands.BuildingCell> '<.ctor>b__4'() cil managed
    {
      .maxstack 8
      ldarg.0
      ldfld string FarLands.FarBuildings/'<>c__DisplayClass85_1'::path
      ldarg.0
      ldfld string FarLands.FarBuildings/'<>c__DisplayClass85_1'::identity
      ldsfld class FarLands.BuildingCodec FarLands.BuildingCodec::Instance
      ldarg.0
      ldfld int32 FarLands.FarBuildings/'<>c__DisplayClass85_1'::seed
      ldarg.0
      ldfld int64 FarLands.FarBuildings/'<>c__DisplayClass85_1'::uid
      ldstr "buildings"
      call class FarLands.TileStore`1<!!0> FarLands.TileStore::Open<class FarLands.BuildingCell>(string, string, class FarLands.ITileCodec`1<!!0>, int32, int64, string)
      ret
    }
  }

  // Keeps the world's path, identity, seed and uid for the buildings cache, opened on first use.
  .method public hidebysig specialname rtspecialname instance void .ctor(string path, string identity, int32 seed, int64 uid) cil managed
  {
    .maxstack 3
    .locals init (class FarLands.FarBuildings/'<>c__DisplayClass85_1' V_0)
    newobj instance void FarLands.FarBuildings/'<>c__DisplayClass85_1'::.ctor()
    stloc.0
    ldloc.0
    ldarg.1
    stfld string FarLands.FarBuildings/'<>c__DisplayClass85_1'::path
    ldloc.0
    ldarg.2
    stfld string FarLands.FarBuildings/'<>c__DisplayClass85_1'::identity
    ldloc.0
    ldarg.3
    stfld int32 FarLands.FarBuildings/'<>c__DisplayClass85_1'::seed
    ldloc.0
    ldarg.s uid
    stfld int64 FarLands.FarBuildings/'<>c__DisplayClass85_1'::uid
    ldarg.0
    call instance void [System.Runtime]System.Object::.ctor()
    ldarg.0
    ldloc.0
    ldftn instance class FarLands.TileStore`1<class FarLands.BuildingCell> FarLands.FarBuildings/'<>c__DisplayClass85_1'::'<.ctor>b__4'()
    newobj instance void class [System.Runtime]System.Func`1<class FarLands.TileStore`1<class FarLands.BuildingCell>>::.ctor(object, native int)
    newobj instance void class [System.Runtime]System.Lazy`1<class FarLands.TileStore`1<class FarLands.BuildingCell>>::.ctor(class [System.Runtime]System.Func`1<!0>)
    stfld class [System.Runtime]System.Lazy`1<class FarLands.TileStore`1<class FarLands.BuildingCell>> FarLands.FarBuildings::store
    ret
  }

  .method public hidebysig specialname instance class FarLands.TileStore`1<class FarLands.BuildingCell> get_Store() cil managed
  {
    .maxstack 8
    ldarg.0
    ldfld class [System.Runtime]System.Lazy`1<class FarLands.TileStore`1<class FarLands.BuildingCell>> FarLands.FarBuildings::store
    callvirt instance !0 class [System.Runtime]System.Lazy`1<class FarLands.TileStore`1<class FarLands.BuildingCell>>::get_Value()
    ret
  }

  .property instance class FarLands.TileStore`1<class FarLands.BuildingCell> Store()
  {
    .get instance class FarLands.TileStore`1<class FarLands.BuildingCell> FarLands.FarBuildings::get_Store()
  }
}
