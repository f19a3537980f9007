using System;

/// <summary>
/// Defines the type (Array or IEnumerable or else ) can be null and it is OK
/// NOTE: Can't be Serializable because I don't want to spend more time fixing not existing bugs 
/// caused by lack of support of type in copypasting in Unity editor
/// </summary>

[AttributeUsage(AttributeTargets.Field)]
public class CanBeNull : Attribute
{
}
