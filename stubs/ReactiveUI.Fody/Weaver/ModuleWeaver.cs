// Stand-in for the weaver of the ReactiveUI.Fody package (not served here), run by Fody while
// the program builds. [Reactive] auto-properties get a setter that raises PropertyChanged when
// the value changes; [ObservableAsProperty] auto-properties get a helper field, which
// ToPropertyEx fills, and a getter that returns the helper's latest value.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string HelpersNamespace = "ReactiveUI.Fody.Helpers.";

    public override bool ShouldCleanReference => false;

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    public override void Execute()
    {
        foreach (var type in ModuleDefinition.GetTypes().ToList())
            foreach (var property in type.Properties)
            {
                if (HasAttribute(property, "ReactiveAttribute"))
                    WeaveReactive(type, property);
                else if (HasAttribute(property, "ObservableAsPropertyAttribute"))
                    WeaveObservableAsProperty(type, property);
            }
    }

    private static bool HasAttribute(PropertyDefinition property, string name) =>
        property.CustomAttributes.Any(attribute => attribute.AttributeType.FullName == HelpersNamespace + name);

    /// <summary>The auto-property's backing field, read from its compiled accessor.</summary>
    private static FieldReference BackingField(MethodDefinition accessor) =>
        (FieldReference)accessor.Body.Instructions.First(instruction => instruction.Operand is FieldReference).Operand;

    /// <summary>set { this.RaiseAndSetIfChanged(ref field, value, "Name"); }</summary>
    private void WeaveReactive(TypeDefinition type, PropertyDefinition property)
    {
        var field = BackingField(property.SetMethod);
        var raiseAndSetIfChanged = new GenericInstanceMethod(ModuleDefinition.ImportReference(
            FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods.First(method => method.Name == "RaiseAndSetIfChanged")));
        raiseAndSetIfChanged.GenericArguments.Add(type);
        raiseAndSetIfChanged.GenericArguments.Add(property.PropertyType);

        var body = property.SetMethod.Body;
        body.Instructions.Clear();
        var il = body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldstr, property.Name);
        il.Emit(OpCodes.Call, raiseAndSetIfChanged);
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ret);
    }

    /// <summary>get { return helper != null ? helper.Value : field; }</summary>
    private void WeaveObservableAsProperty(TypeDefinition type, PropertyDefinition property)
    {
        var field = BackingField(property.GetMethod);
        var openHelperType = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.ObservableAsPropertyHelper`1"));
        var helperType = openHelperType.MakeGenericInstanceType(property.PropertyType);
        var helperField = new FieldDefinition("$" + property.Name + "Helper", FieldAttributes.Private, helperType);
        type.Fields.Add(helperField);
        var getValue = new MethodReference("get_Value", openHelperType.GenericParameters[0], helperType) { HasThis = true };

        var body = property.GetMethod.Body;
        body.Instructions.Clear();
        var il = body.GetILProcessor();
        var noHelper = il.Create(OpCodes.Pop);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, helperField);
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Brfalse_S, noHelper);
        il.Emit(OpCodes.Callvirt, getValue);
        il.Emit(OpCodes.Ret);
        il.Append(noHelper);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);
    }
}
