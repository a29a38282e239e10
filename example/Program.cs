// Does the part of the program that calls the library: creates the named class of DalraRa.Utilities, calls
// the named public method with the arguments converted to its parameter types and prints each returned
// string on its own line. A string[] parameter takes one argument whose items are separated by commas.
//   dotnet run --project example -- <Class> <Method> [arguments...]
using System.Globalization;
using System.Reflection;
using DalraRa.Utilities;

if (args.Length < 2)
{
   Console.Error.WriteLine("Usage: <Class> <Method> [arguments...]");
   return 2;
}
try
{
   var type = typeof(TextExtractor).Assembly.GetType($"DalraRa.Utilities.{args[0]}", true)!;
   var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
      .Single(m => m.Name == args[1] && m.GetParameters().Length == args.Length - 2);
   var arguments = method.GetParameters()
      .Select((parameter, i) => parameter.ParameterType == typeof(string[])
         ? args[i + 2].Split(',')
         : Convert.ChangeType(args[i + 2], parameter.ParameterType, CultureInfo.InvariantCulture))
      .ToArray();
   var result = method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), arguments);
   foreach (var line in result as string[] ?? (result == null ? [] : [result.ToString()!]))
      Console.WriteLine(line);
   return 0;
}
catch (Exception exception)
{
   Console.Error.WriteLine((exception as TargetInvocationException)?.InnerException ?? exception);
   return 1;
}
