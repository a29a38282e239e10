/*
 * Locates fields, constructors and static methods by name or signature, including non-public ones,
 * and reads or writes field values by reflection. Each lookup checks its inputs and turns a
 * missing member into an ApplicationException naming the member and type, using GetSignature for
 * parameter lists. MyPdfDocument and MyPdfPage use it to reach native handles and constructors of
 * the PDF library's types.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DalraRa.Utilities;

/// <summary>
/// Helper class for reflection-based access to private components of a third-party library.
/// Reflection helps to be independent of changes in the third-party library.
/// With this helper class each use of reflection has just one place for any adjustments.
/// </summary>
[ComVisible(false)]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public static class ReflectionHelper
{
   #region Public static methods
   
   public static T GetInstanceField<T>(object? obj, string fieldName)
   {
      if (obj == null) throw new ApplicationException("Cannot get an instance field of a null object.");
      if (string.IsNullOrWhiteSpace(fieldName))
         throw new ApplicationException("Field name is empty when getting an instance field of an object.");
      // Searches the runtime type of obj, including non-public members; private fields declared
      // only in a base class are not found this way.
      var fieldInfo = obj.GetType()
         .GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      if (fieldInfo == null)
         throw new ApplicationException($"Field \"{fieldName}\" not found in an object of type " +
            $"\"{obj.GetType().Name}\".");
      // Throws InvalidCastException if the field's value is not a T.
      return (T)fieldInfo.GetValue(obj)!;
   }
   
   public static void SetInstanceField(object? obj, string fieldName, object? value)
   {
      if (obj == null) throw new ApplicationException("Cannot set an instance field of a null object.");
      if (string.IsNullOrWhiteSpace(fieldName))
         throw new ApplicationException("Field name is empty when setting an instance field of an object.");
      var fieldInfo = obj.GetType()
         .GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      if (fieldInfo == null)
         throw new ApplicationException($"Field \"{fieldName}\" not found in an object of type " +
            $"\"{obj.GetType().Name}\".");
      // The value's type must equal the field type exactly; a derived type is rejected, while null
      // is passed through unchecked.
      if (value != null && value.GetType() != fieldInfo.FieldType) throw new ApplicationException(
         $"Mismatch between value type {value.GetType().Name} and field type {fieldInfo.FieldType.Name} " +
            $"when setting field {fieldName} of an object of type {obj.GetType().Name}.");
      fieldInfo.SetValue(obj, value);
   }
   
   public static void SetInstanceAutoField(object? obj, string fieldName, object? value)
   {
      // Targets the backing field of an auto-property, e.g. Width becomes <Width>k__BackingField,
      // so a value can be written even where the property has no setter.
      SetInstanceField(obj, "<" + fieldName + ">k__BackingField", value);
   }

   #endregion

   #region Private methods
   
   /// <summary>
   /// Joins short type names for error messages, e.g. {PdfDocument, FpdfPageT} gives "PdfDocument,
   /// FpdfPageT"; an empty array gives an empty string.
   /// </summary>
   private static string GetSignature(Type[] types)
   {
      var signature = new StringBuilder();
      foreach (var type in types)
      {
         if (signature.Length != 0) signature.Append(", ");
         signature.Append(type.Name);
      }
      return signature.ToString();
   }

   #endregion
   
   #region Public static methods

   public static ConstructorInfo GetConstructor(Type classType, Type[] parameterTypes)
   {
      if (classType == null)
         throw new ApplicationException("Cannot get the constructor info for a null class type.");
      if (parameterTypes == null)
         throw new ApplicationException("Constructor signature parameter type array is null.");
      // Matches parameter types exactly and includes non-public constructors, as needed to build a
      // PdfPage from a document and a native page handle.
      var constructorInfo = classType
         .GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, parameterTypes);
      if (constructorInfo == null)
         throw new ApplicationException($"Constructor with signature \"{GetSignature(parameterTypes)}\" " +
            $"not found in class type \"{classType.Name}\".");
      return constructorInfo!;
   }
   
   public static MethodInfo GetStaticMethod(Type classType, string methodName, Type[] parameterTypes)
   {
      if (classType == null) throw new ApplicationException("Cannot get the method info for a null class type.");
      if (string.IsNullOrWhiteSpace(methodName))
         throw new ApplicationException("Method name is empty when accessing an static method of a class.");
      if (parameterTypes == null) throw new ApplicationException("Signature parameter type array is null.");
      // Public and non-public static methods are considered; an empty parameterTypes array selects
      // the parameterless overload, as MyPdfDocument uses for Initialize.
      var methodInfo = classType
         .GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
          parameterTypes);
      if (methodInfo == null)
         throw new ApplicationException($"Method \"{methodName}\" with signature " +
            $"\"{GetSignature(parameterTypes)}\" not found in" +
            $" class type \"{classType.Name}\".");
      return methodInfo;
   }
   
   #endregion
}
