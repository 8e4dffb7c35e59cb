// Stand-in for the view-model side of Cirrious.MvvmCross vNext: IMvxViewModel, IMvxStartNavigation,
// MvxApplication, MvxApplicationObject and MvxViewModel. Navigation and close run on the phone's one UI
// thread and show the view model in the frame that the phone setup bound.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.Interfaces.ViewModels;
using Microsoft.Phone.Controls;

namespace Cirrious.MvvmCross.Interfaces.ViewModels
{
    public interface IMvxViewModel
    {
    }

    public interface IMvxStartNavigation
    {
        void Start();
    }
}

namespace Cirrious.MvvmCross.Application
{
    /// <summary>The core application; its constructor registers the services.</summary>
    public abstract class MvxApplication
    {
    }
}

namespace Cirrious.MvvmCross.ViewModels
{
    public abstract class MvxApplicationObject
    {
        /// <summary>The frame that navigation shows view models in (set by the phone setup).</summary>
        internal static PhoneApplicationFrame Frame;

        protected void RequestNavigate<TViewModel>() where TViewModel : IMvxViewModel
        {
            RequestNavigate(typeof(TViewModel));
        }

        protected void RequestNavigate<TViewModel>(IDictionary<string, string> parameterValues) where TViewModel : IMvxViewModel
        {
            Navigate(typeof(TViewModel), parameterValues);
        }

        protected void RequestNavigate(Type viewModelType)
        {
            Navigate(viewModelType, null);
        }

        protected void InvokeOnMainThread(Action action)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
                action();
            else
                Deployment.Current.Dispatcher.BeginInvoke(action);
        }

        private static void Navigate(Type viewModelType, IDictionary<string, string> parameterValues)
        {
            var values = parameterValues ?? new Dictionary<string, string>();
            Deployment.Current.Dispatcher.BeginInvoke(() => Frame.Navigate(Create(viewModelType, values)));
        }

        /// <summary>The constructor whose parameter names are the keys, else the parameterless one.</summary>
        private static object Create(Type viewModelType, IDictionary<string, string> values)
        {
            foreach (ConstructorInfo constructor in viewModelType.GetConstructors())
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                if (parameters.Length > 0 && parameters.Length == values.Count
                    && parameters.All(p => values.ContainsKey(p.Name)))
                    return constructor.Invoke(parameters.Select(p => (object)values[p.Name]).ToArray());
            }
            return Activator.CreateInstance(viewModelType);
        }
    }

    public abstract class MvxViewModel : MvxApplicationObject, IMvxViewModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>LogViewModel and CreateFolderViewModel call this.GetService without importing the extension methods.</summary>
        protected TService GetService<TService>() where TService : class
        {
            return MvxServices.Get<TService>();
        }

        protected void FirePropertyChanged<T>(Expression<Func<T>> property)
        {
            FirePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        protected void FirePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Goes back when the view model is still the frame's current screen.</summary>
        protected void RequestClose(IMvxViewModel viewModel)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (Frame.Content == viewModel)
                    Frame.GoBack();
            });
        }
    }
}
