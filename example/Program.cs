// Calls one public method of AccessLogs or Employee and prints the status it returns:
// dotnet run --project example -- <Method> <arg>...
using System;
using System.Linq;
using System.Reflection;
using ObreTia;

MethodInfo method = new[] { typeof(AccessLogs), typeof(Employee) }.Select(type => type.GetMethod(args[0])).First(found => found != null);
object[] values = method.GetParameters().Select((parameter, i) => Convert.ChangeType(args[i + 1], parameter.ParameterType)).ToArray();
Console.WriteLine(method.Invoke(Activator.CreateInstance(method.DeclaringType), values));
