using System.Collections.Generic;
using System.Linq;
using Xunit;

public class WindowTests
{
    [Fact]
    public void DeviceIsOfferedOnceUntilItsLetterIsUnplugged()
    {
        var list = new AttachmentList();
        var usb = new DataDevice { Id = "vol-usb", Path = @"E:\", Label = "USB (E:)" };
        var card = new DataDevice { Id = "vol-card", Path = @"F:\", Label = "Scheda (F:)" };
        list.Update(new List<DataDevice> { new DataDevice { Id = "vol-sys", Path = @"C:\", Internal = true }, usb, card });
        Assert.Same(usb, list.Next());
        Assert.Same(card, list.Next());
        Assert.Null(list.Next());
        // The next listing brings new objects for the same devices: the offered ones stay offered.
        list.Update(new List<DataDevice> { new DataDevice { Id = "vol-usb", Path = @"E:\" }, new DataDevice { Id = "vol-card", Path = @"F:\" } });
        Assert.Null(list.Next());
        Assert.Equal(new[] { usb, card }, list.Available.ToArray());
        list.Unplug(1 << 4);
        Assert.True(usb.Removed);
        Assert.False(card.Removed);
        Assert.Equal(new[] { card }, list.Available.ToArray());
        Assert.Null(list.Next());
        // A device gone from the listing is removed too; one plugged in again is a new arrival.
        var again = new DataDevice { Id = "vol-usb", Path = @"E:\" };
        list.Update(new List<DataDevice> { again });
        Assert.True(card.Removed);
        Assert.Same(again, list.Next());
    }

    [Fact]
    public void AfterUpdateTheWindowComesBackOnlyWhenRememberedVisible()
    {
        Assert.True(RestartSessions.StartHidden());
        RestartSessions.Remember(true);
        Assert.False(RestartSessions.StartHidden());
        Assert.True(RestartSessions.StartHidden());
        RestartSessions.Remember(false);
        Assert.True(RestartSessions.StartHidden());
    }
}
