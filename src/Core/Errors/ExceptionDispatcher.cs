/*
 * A bus of exceptions, where Dispatch posts one to everyone subscribed at that moment, such as the
 * errors view.
 */
using System;
using AudioConnect.Rx;

namespace AudioConnect.Errors
{
    public class ExceptionDispatcher : RxBus<Exception>
    {
        public void Dispatch(Exception ex) => Post(ex);
    }
}
