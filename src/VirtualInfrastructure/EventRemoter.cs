/*
 * Wraps local listener delegates in MarshalByRefObject instances so they can be handed across a
 * remoting boundary. Each static factory creates a fresh EventRemoter and attaches the given
 * listener to one private delegate field. It then returns a new delegate bound to the remoter's
 * matching On method. Calls through that returned delegate reach the remoter by reference and are
 * passed on to the listener.
 */
using System;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

using VirtualInfrastructure.Events;
using VirtualInfrastructure.Utils;

using Vmomi;
using VmomiSupport.Services;
using VmomiSupport.Inventory;
using VmomiSupport.MetaTypes;

namespace VirtualInfrastructure
{
  public class EventRemoter : System.MarshalByRefObject
  {
    #region Notification event handling
    public void OnSimpleEvent()
    {
      // Does nothing when no listener is attached, for example when a factory was given null,
      // because adding null leaves the field null.
      if (SimpleEventListeners != null)
        SimpleEventListeners();
    }

    private SimpleDelegate SimpleEventListeners;

    public static SimpleDelegate New(
                        SimpleDelegate listener)
    {
      EventRemoter remoter = new EventRemoter();
      remoter.SimpleEventListeners += listener;
      return 
        new SimpleDelegate(remoter.OnSimpleEvent);
    }
    #endregion Notification event handling

    #region CreateFilter event handling
    public void OnCreateFilterBegin(
                     CreateFilterArgs args)
    {
      if (CreateFilterInvocationListeners != null)
        CreateFilterInvocationListeners(args);
    }

    public void OnCreateFilterCompleted(
                         CreateFilterArgs args)
    {
      if (CreateFilterCompletionListeners != null)
        CreateFilterCompletionListeners(args);
    }

    /// <summary>
    /// Two separate fields keep the before-create and after-create listeners apart; NewBeforeCreate
    /// fills the first and NewCreateCompleted the second.
    /// </summary>
    private FilterCreationHandler
               CreateFilterInvocationListeners;

    private FilterCreationHandler
               CreateFilterCompletionListeners;

    public static FilterCreationHandler NewBeforeCreate(
                      FilterCreationHandler listener)
    {
      EventRemoter remoter = new EventRemoter();
      remoter.CreateFilterInvocationListeners += listener;
      return new FilterCreationHandler(remoter.OnCreateFilterBegin);
    }

    public static FilterCreationHandler NewCreateCompleted(
                      FilterCreationHandler listener)
    {
      EventRemoter remoter = new EventRemoter();
      remoter.CreateFilterCompletionListeners += listener;
      return new FilterCreationHandler(remoter.OnCreateFilterCompleted);
    }
    #endregion CreateFilter event handling

    #region MethodInvocation event handling
    /// <summary>
    /// OneWay makes a remoted call return without waiting for the listeners, and any exception they
    /// throw is not sent back to the caller.
    /// </summary>
    [OneWay]
    public void OnMethodInvocation(
                    Invocation mi, 
                    ServerRequest.Activity state)
    {
      if (MethodInvocationListeners != null)
        MethodInvocationListeners(mi, state);
    }

    private InvocationListener MethodInvocationListeners;

    /// <summary>
    /// Overload of New chosen by delegate type: an InvocationListener gets a remoter that forwards
    /// through OnMethodInvocation.
    /// </summary>
    public static InvocationListener New(
       InvocationListener listener)
    {
      EventRemoter remoter = new EventRemoter();
      remoter.MethodInvocationListeners += listener;
      return new InvocationListener(
                          remoter.OnMethodInvocation);
    }
    #endregion MethodInvocation event handling

  }
}
