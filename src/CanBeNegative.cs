using System;

/// <summary>
/// Defines the type (number) can be negative
/// NOTE: Can't be Serializable because I don't want to spend more time fixing not existing bugs 
/// caused by lack of support of type in copypasting in Unity editor
/// <see cref="AssertExtended" />
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class CanBeNegative : Attribute
{
}
