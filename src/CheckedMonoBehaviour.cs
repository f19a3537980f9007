using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Base of the project's scripts. On awake it links the [AutoLink] fields, checks the public
/// fields against the Can* attributes, and then calls OnAwake.
/// </summary>
public class CheckedMonoBehaviour : MonoBehaviour
{
	void Awake()
	{
		this.InitCheckedMonoBehaviour();
		this.OnAwake();
	}

	protected virtual void OnAwake()
	{
	}

	/// <summary>
	/// Fills every [AutoLink] field, private ones of base classes too, with the component of the
	/// field's type on this object or its children, and logs an error for each public field whose
	/// value the Can* attributes do not allow.
	/// </summary>
	public void InitCheckedMonoBehaviour()
	{
		for (Type type = this.GetType(); type != typeof(CheckedMonoBehaviour); type = type.BaseType)
		{
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (field.IsDefined(typeof(AutoLink), true))
				{
					this.LinkField(field);
				}
				if (field.IsPublic)
				{
					this.CheckField(field);
				}
			}
		}
	}

	void LinkField(FieldInfo field)
	{
		Component linked = this.GetComponent(field.FieldType);
		if (linked == null)
		{
			linked = this.GetComponentsInChildren<Component>(true).FirstOrDefault(c => field.FieldType.IsInstanceOfType(c));
		}
		if (linked == null)
		{
			Debug.LogError("AutoLink: no " + field.FieldType.Name + " for field '" + field.Name + "' of " + this.GetType().Name + " on '" + this.name + "'");
		}
		field.SetValue(this, linked);
	}

	void CheckField(FieldInfo field)
	{
		object value = field.GetValue(this);
		string where = "Field '" + field.Name + "' of " + this.GetType().Name + " on '" + this.name + "'";

		if (value == null || (value is UnityEngine.Object obj && obj == null))
		{
			if (!field.FieldType.IsValueType && !field.IsDefined(typeof(CanBeNull), true))
				Debug.LogError(where + " is null");
			return;
		}

		if (value is ICollection collection && !(value is string))
		{
			if (collection.Count == 0 && !field.IsDefined(typeof(CanBeEmpty), true))
				Debug.LogError(where + " is empty");
			if (!field.IsDefined(typeof(CanHaveNullElements), true))
			{
				foreach (object element in collection)
				{
					if (element == null || (element is UnityEngine.Object elementObj && elementObj == null))
					{
						Debug.LogError(where + " has a null element");
						break;
					}
				}
			}
			return;
		}

		if (value is int || value is float || value is double || value is long)
		{
			double number = Convert.ToDouble(value);
			if (number < 0 && !field.IsDefined(typeof(CanBeNegative), true))
				Debug.LogError(where + " is negative");
			if (number == 0 && !field.IsDefined(typeof(CanBeZero), true))
				Debug.LogError(where + " is zero");
		}
	}
}
