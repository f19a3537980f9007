using System;

/// <summary>
/// It is OK if there's no such type defined in class instance in Unity editor!
/// This attribute is an explanation for the <see cref="AddScriptsAfterScriptsLoadIfNeeded" />
/// NOTE: Not yet available for GameObjects!
/// </summary>                                                                        
[AttributeUsage(AttributeTargets.Class)]
public class CanBeAddedInRuntime : Attribute
{
}
