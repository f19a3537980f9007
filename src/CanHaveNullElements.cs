using System;

/// <summary>
/// Defines the type (Array or IEnumerable or else ) can have null elements
/// NOTE: Can't be Serializable because I don't want to spend more time fixing not existing bugs 
/// caused by lack of support of type in copypasting in Unity editor
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class CanHaveNullElements : Attribute
{
}
