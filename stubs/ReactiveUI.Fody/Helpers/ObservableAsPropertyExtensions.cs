// Stand-in for the ReactiveUI.Fody package (not served here): the attributes that the weaver in
// ../Weaver acts on, and ToPropertyEx, which hands the helper to the field that the weaver adds.
using System;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reflection;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>The setter raises PropertyChanged when the value changes.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }

    /// <summary>The getter returns the latest value that reached ToPropertyEx.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ObservableAsPropertyAttribute : Attribute
    {
    }

    public static class ObservableAsPropertyExtensions
    {
        public static ObservableAsPropertyHelper<TRet> ToPropertyEx<TObj, TRet>(
            this IObservable<TRet> item,
            TObj source,
            Expression<Func<TObj, TRet>> property,
            IScheduler scheduler = null)
            where TObj : ReactiveObject
        {
            var helper = item.ToProperty(source, property, scheduler: scheduler);
            var member = ((MemberExpression)property.Body).Member;
            // The weaver adds this field and has the property's getter read the helper from it.
            member.DeclaringType
                .GetField("$" + member.Name + "Helper", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(source, helper);
            return helper;
        }
    }
}
