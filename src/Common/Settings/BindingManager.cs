/*
 * Builds one control for each attributed property of T and keeps the controls in two-way sync with
 * a private T instance the manager owns. The constructor reflects over T's public properties. It
 * checks each attribute's type against its property and validates any EnableIf reference before
 * loading the initial values. A control change writes into the instance, and SetValue copies
 * another instance into both the instance and the controls. Both paths raise ValueChanged, then
 * refresh which controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LorleLix.Common.Settings;

public class BindingManager<T> where T : class, new()
{
    public ICollection<Binding> Bindings => _bindings.AsReadOnly();

    public event EventHandler ValueChanged;

    private readonly T value;
    private readonly List<Binding> _bindings = new();

    public BindingManager(T initialValue)
    {
        // A fresh T is created, so initialValue is only read and never written.
        value = new T();
        CreateBindings();
        // Bindings must exist before SetValue, since it only copies properties that have a
        // binding.
        SetValue(initialValue);
    }

    private void CreateBindings()
    {
        foreach (var propertyInfo in value.GetType().GetProperties())
        {
            var attribute = propertyInfo.GetCustomAttribute<SettingsAttributeBase>();
            if (attribute != null)
            {
                Type supportedType = attribute.GetSupportedType();
                Type type = propertyInfo.PropertyType;

                // The types must match exactly, so an int? property under an int attribute is
                // rejected.
                if (type != supportedType)
                {
                    throw new InvalidOperationException(
                        $"An attribute of type {attribute.GetType().Name} cannot be used on the property {propertyInfo.Name} of type {type.Name}." +
                        $" Only {supportedType.Name} properties are supported by this type of attribute!");
                }

                PropertyInfo requirement = null;
                if (attribute.EnableIf != null)
                {
                    requirement = value.GetType().GetProperty(attribute.EnableIf);
                    if (requirement == null)
                    {
                        throw new InvalidOperationException($"The property {propertyInfo.Name} tried to reference {attribute.EnableIf} as a requirement, but that property does not exist.");
                    }

                    if (requirement.PropertyType != typeof(bool))
                    {
                        throw new InvalidOperationException($"The property {propertyInfo.Name} tried to reference {requirement} as a requirement, but that property is not of type bool.");
                    }
                }

                var friendlyName = attribute.Name;
                var control = attribute.CreateControl();
                var propertyReference = new PropertyReference(propertyInfo, value);
                // Both references target the manager's own instance, not initialValue.
                var requirementReference = requirement == null ? null : new PropertyReference(requirement, value);
                var binding = new Binding(friendlyName, control, propertyReference, requirementReference);

                _bindings.Add(binding);

                // The lambda captures this iteration's binding, so each control updates only its
                // own property.
                control.ValueChanged += (sender, e) =>
                {
                    HandleControlValueChanged(binding);
                };
            }
        }
    }

    private void UpdateRequirements()
    {
        foreach (var binding in _bindings)
        {
            if (binding.Requirement != null)
            {
                // A control stays enabled only while its named bool property is true.
                binding.Control.InnerControl.Enabled = binding.Requirement.GetValue<bool>();
            }
        }
    }

    private void HandleControlValueChanged(Binding binding)
    {
        // The control's boxed value is written straight into the owned instance.
        binding.Property.SetValue(binding.Control.ValueGetter());

        ValueChanged?.Invoke(this, null);
        // Requirements are refreshed after the write, so a checkbox named by EnableIf enables or
        // disables its dependents at once.
        UpdateRequirements();
    }

    public void SetValue(T newValue)
    {
        foreach (var binding in _bindings)
        {
            // Reads each bound property from newValue and pushes it into both the owned instance
            // and the control.
            var value = binding.Property.PropertyInfo.GetValue(newValue);
            binding.Property.SetValue(value);
            binding.Control.ValueSetter(value);
        }

        ValueChanged?.Invoke(this, null);
        UpdateRequirements();
    }

    /// <summary>
    /// Returns the live instance, not a copy, so later edits are visible through the returned
    /// object.
    /// </summary>
    public T GetValue() => value;
}
