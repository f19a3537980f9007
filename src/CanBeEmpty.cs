using System;

/// <summary>
/// Defines the type (Array or IEnumerable or else ) can be Empty (even if has no components or elements)
/// NOTE: Can't be Serializable because I don't want to spend more time fixing not existing bugs 
/// caused by lack of support of type in copypasting in Unity editor
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class CanBeEmpty : Attribute
{
}
