// Stand-in for FarLands (ru.ivest.farlands), rendering: rock and tree kinds, told by their renderers'
// materials and size. Their checks are lambdas, named as the C# compiler names them (<IsBigRock>b__28_1,
// ...) where the plug-in resolves them, so they are written here in IL and assembled into FarLands.dll.
.typedef class [UnityEngine]UnityEngine.Material as Mat
.typedef class [System.Runtime]System.Predicate`1<class [UnityEngine]UnityEngine.Material> as Match
.typedef [System.Runtime]System.Runtime.CompilerServices.CompilerGeneratedAttribute as Made
.class public abstract auto ansi sealed beforefieldinit FarLands.RockTypes
extends [System.Runtime]System.Object
{
.class auto ansi serializable sealed nested private beforefieldinit '<>c'
extends [System.Runtime]System.Object
{
.custom instance void Made::.ctor() = ( 01 00 00 00 )
.field public static initonly class FarLands.RockTypes/'<>c' '<>9'
.field public static Match '<>9__28_0'
.field public static Match '<>9__28_1'
.method private hidebysig specialname rtspecialname static
void .cctor() cil managed
{
.maxstack 8
newobj instance void FarLands.RockTypes/'<>c'::.ctor()
stsfld class FarLands.RockTypes/'<>c' FarLands.RockTypes/'<>c'::'<>9'
ret
}
.method public hidebysig specialname rtspecialname
instance void .ctor() cil managed
{
.maxstack 8
ldarg.0
call instance void [System.Runtime]System.Object::.ctor()
ret
}
.method assembly hidebysig instance bool
'<IsBigRock>b__28_0'(Mat m) cil managed
{
.maxstack 8
ldarg.1
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
ret
}
.method assembly hidebysig instance bool
'<IsBigRock>b__28_1'(Mat m) cil managed
{
.maxstack 8
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Shader [UnityEngine]UnityEngine.Material::get_shader()
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
brfalse.s IL_0024
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Shader [UnityEngine]UnityEngine.Material::get_shader()
callvirt instance string [UnityEngine]UnityEngine.Object::get_name()
ldstr "Custom/StaticRock"
call bool [System.Runtime]System.String::op_Equality(string,
string)
ret
IL_0024: ldc.i4.0
ret
}
}
.method public hidebysig static bool IsBigRock(class [UnityEngine]UnityEngine.MeshRenderer renderer) cil managed
{
.maxstack 3
.locals init (Mat[] V_0,
valuetype [UnityEngine]UnityEngine.Bounds V_1)
ldarg.0
callvirt instance Mat[] [UnityEngine]UnityEngine.Renderer::get_sharedMaterials()
stloc.0
ldloc.0
ldsfld Match FarLands.RockTypes/'<>c'::'<>9__28_0'
dup
brtrue.s IL_0027
pop
ldsfld class FarLands.RockTypes/'<>c' FarLands.RockTypes/'<>c'::'<>9'
ldftn instance bool FarLands.RockTypes/'<>c'::'<IsBigRock>b__28_0'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.RockTypes/'<>c'::'<>9__28_0'
IL_0027: call bool [System.Runtime]System.Array::TrueForAll<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_0073
ldloc.0
ldsfld Match FarLands.RockTypes/'<>c'::'<>9__28_1'
dup
brtrue.s IL_004e
pop
ldsfld class FarLands.RockTypes/'<>c' FarLands.RockTypes/'<>c'::'<>9'
ldftn instance bool FarLands.RockTypes/'<>c'::'<IsBigRock>b__28_1'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.RockTypes/'<>c'::'<>9__28_1'
IL_004e: call bool [System.Runtime]System.Array::Exists<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_0073
ldarg.0
callvirt instance valuetype [UnityEngine]UnityEngine.Bounds [UnityEngine]UnityEngine.Renderer::get_bounds()
stloc.1
ldloca.s V_1
call instance valuetype [UnityEngine]UnityEngine.Vector3 [UnityEngine]UnityEngine.Bounds::get_size()
ldfld float32 [UnityEngine]UnityEngine.Vector3::y
ldc.r4 4
clt.un
ldc.i4.0
ceq
ret
IL_0073: ldc.i4.0
ret
}
}
.class public abstract auto ansi sealed beforefieldinit FarLands.TreeTypes
extends [System.Runtime]System.Object
{
.class auto ansi serializable sealed nested private beforefieldinit '<>c'
extends [System.Runtime]System.Object
{
.custom instance void Made::.ctor() = ( 01 00 00 00 )
.field public static initonly class FarLands.TreeTypes/'<>c' '<>9'
.field public static Match '<>9__15_0'
.field public static Match '<>9__15_1'
.field public static Match '<>9__15_2'
.field public static Match '<>9__18_0'
.field public static Match '<>9__18_1'
.field public static Match '<>9__18_2'
.method private hidebysig specialname rtspecialname static
void .cctor() cil managed
{
.maxstack 8
newobj instance void FarLands.TreeTypes/'<>c'::.ctor()
stsfld class FarLands.TreeTypes/'<>c' FarLands.TreeTypes/'<>c'::'<>9'
ret
}
.method public hidebysig specialname rtspecialname
instance void .ctor() cil managed
{
.maxstack 8
ldarg.0
call instance void [System.Runtime]System.Object::.ctor()
ret
}
.method assembly hidebysig instance bool
'<IsBigPlant>b__15_0'(Mat m) cil managed
{
.maxstack 8
ldarg.1
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
ret
}
.method assembly hidebysig instance bool
'<IsBigPlant>b__15_1'(Mat m) cil managed
{
.maxstack 8
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Texture [UnityEngine]UnityEngine.Material::get_mainTexture()
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
ret
}
.method assembly hidebysig instance bool
'<IsBigPlant>b__15_2'(Mat m) cil managed
{
.maxstack 8
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Shader [UnityEngine]UnityEngine.Material::get_shader()
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
brfalse.s IL_0024
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Shader [UnityEngine]UnityEngine.Material::get_shader()
callvirt instance string [UnityEngine]UnityEngine.Object::get_name()
ldstr "Custom/Vegetation"
call bool [System.Runtime]System.String::op_Equality(string,
string)
ret
IL_0024: ldc.i4.0
ret
}
.method assembly hidebysig instance bool
'<IsUnderstorey>b__18_0'(Mat m) cil managed
{
.maxstack 8
ldarg.1
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
ret
}
.method assembly hidebysig instance bool
'<IsUnderstorey>b__18_1'(Mat m) cil managed
{
.maxstack 8
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Texture [UnityEngine]UnityEngine.Material::get_mainTexture()
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
ret
}
.method assembly hidebysig instance bool
'<IsUnderstorey>b__18_2'(Mat m) cil managed
{
.maxstack 8
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Shader [UnityEngine]UnityEngine.Material::get_shader()
ldnull
call bool [UnityEngine]UnityEngine.Object::op_Inequality(class [UnityEngine]UnityEngine.Object,
class [UnityEngine]UnityEngine.Object)
brfalse.s IL_0024
ldarg.1
callvirt instance class [UnityEngine]UnityEngine.Shader [UnityEngine]UnityEngine.Material::get_shader()
callvirt instance string [UnityEngine]UnityEngine.Object::get_name()
ldstr "Custom/Vegetation"
call bool [System.Runtime]System.String::op_Equality(string,
string)
ret
IL_0024: ldc.i4.0
ret
}
}
.method public hidebysig static bool IsBigPlant(class [UnityEngine]UnityEngine.MeshRenderer renderer) cil managed
{
.maxstack 3
.locals init (Mat[] V_0,
valuetype [UnityEngine]UnityEngine.Bounds V_1)
ldarg.0
callvirt instance Mat[] [UnityEngine]UnityEngine.Renderer::get_sharedMaterials()
stloc.0
ldloc.0
ldsfld Match FarLands.TreeTypes/'<>c'::'<>9__15_0'
dup
brtrue.s IL_0027
pop
ldsfld class FarLands.TreeTypes/'<>c' FarLands.TreeTypes/'<>c'::'<>9'
ldftn instance bool FarLands.TreeTypes/'<>c'::'<IsBigPlant>b__15_0'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.TreeTypes/'<>c'::'<>9__15_0'
IL_0027: call bool [System.Runtime]System.Array::TrueForAll<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_009a
ldloc.0
ldsfld Match FarLands.TreeTypes/'<>c'::'<>9__15_1'
dup
brtrue.s IL_004e
pop
ldsfld class FarLands.TreeTypes/'<>c' FarLands.TreeTypes/'<>c'::'<>9'
ldftn instance bool FarLands.TreeTypes/'<>c'::'<IsBigPlant>b__15_1'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.TreeTypes/'<>c'::'<>9__15_1'
IL_004e: call bool [System.Runtime]System.Array::Exists<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_009a
ldloc.0
ldsfld Match FarLands.TreeTypes/'<>c'::'<>9__15_2'
dup
brtrue.s IL_0075
pop
ldsfld class FarLands.TreeTypes/'<>c' FarLands.TreeTypes/'<>c'::'<>9'
ldftn instance bool FarLands.TreeTypes/'<>c'::'<IsBigPlant>b__15_2'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.TreeTypes/'<>c'::'<>9__15_2'
IL_0075: call bool [System.Runtime]System.Array::Exists<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_009a
ldarg.0
callvirt instance valuetype [UnityEngine]UnityEngine.Bounds [UnityEngine]UnityEngine.Renderer::get_bounds()
stloc.1
ldloca.s V_1
call instance valuetype [UnityEngine]UnityEngine.Vector3 [UnityEngine]UnityEngine.Bounds::get_size()
ldfld float32 [UnityEngine]UnityEngine.Vector3::y
ldc.r4 6
clt.un
ldc.i4.0
IL_0097: ceq
ret
IL_009a: ldc.i4.0
ret
}
.method public hidebysig static bool IsUnderstorey(class [UnityEngine]UnityEngine.MeshRenderer renderer) cil managed
{
.maxstack 3
.locals init (Mat[] V_0,
valuetype [UnityEngine]UnityEngine.Bounds V_1)
ldarg.0
callvirt instance Mat[] [UnityEngine]UnityEngine.Renderer::get_sharedMaterials()
stloc.0
ldloc.0
ldsfld Match FarLands.TreeTypes/'<>c'::'<>9__18_0'
dup
brtrue.s IL_0027
pop
ldsfld class FarLands.TreeTypes/'<>c' FarLands.TreeTypes/'<>c'::'<>9'
ldftn instance bool FarLands.TreeTypes/'<>c'::'<IsUnderstorey>b__18_0'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.TreeTypes/'<>c'::'<>9__18_0'
IL_0027: call bool [System.Runtime]System.Array::TrueForAll<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_0097
ldloc.0
ldsfld Match FarLands.TreeTypes/'<>c'::'<>9__18_1'
dup
brtrue.s IL_004e
pop
ldsfld class FarLands.TreeTypes/'<>c' FarLands.TreeTypes/'<>c'::'<>9'
ldftn instance bool FarLands.TreeTypes/'<>c'::'<IsUnderstorey>b__18_1'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.TreeTypes/'<>c'::'<>9__18_1'
IL_004e: call bool [System.Runtime]System.Array::Exists<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_0097
ldloc.0
ldsfld Match FarLands.TreeTypes/'<>c'::'<>9__18_2'
dup
brtrue.s IL_0075
pop
ldsfld class FarLands.TreeTypes/'<>c' FarLands.TreeTypes/'<>c'::'<>9'
ldftn instance bool FarLands.TreeTypes/'<>c'::'<IsUnderstorey>b__18_2'(Mat)
newobj instance void Match::.ctor(object,
native int)
dup
stsfld Match FarLands.TreeTypes/'<>c'::'<>9__18_2'
IL_0075: call bool [System.Runtime]System.Array::Exists<Mat>(!!0[],
class [System.Runtime]System.Predicate`1<!!0>)
brfalse.s IL_0097
ldarg.0
callvirt instance valuetype [UnityEngine]UnityEngine.Bounds [UnityEngine]UnityEngine.Renderer::get_bounds()
stloc.1
ldloca.s V_1
call instance valuetype [UnityEngine]UnityEngine.Vector3 [UnityEngine]UnityEngine.Bounds::get_size()
ldfld float32 [UnityEngine]UnityEngine.Vector3::y
ldc.r4 6
clt
ret
IL_0097: ldc.i4.0
ret
}
}
