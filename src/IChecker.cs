/*
 * Declares one check that takes a selected device and a gadget element.
 */
using UnityEngine;

public interface IChecker
{
    void Check(SelectedDeviceDesktop sd, GadgetElement el);
}
