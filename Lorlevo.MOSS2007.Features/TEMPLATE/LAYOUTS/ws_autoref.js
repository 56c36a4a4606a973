// Client script of the numerator pages: the format cells of AutoNumEdit, its menu and Test URL.
var wsnum_prefix = 'ctl00_PlaceHolderMain_AutoNumEdit1_';

// Builds the format from the eight format cells, in order, into the hidden tbFormat before the post.
function wsnum_save()
{
    if (document.getElementById(wsnum_prefix + 'tdNum0') == null) return;
    var sFormat = '';
    for (var i = 0; i < 8; i++)
    {
        var cell = document.getElementById(wsnum_prefix + 'tdNum' + i);
        var itemType = cell.getAttribute('itemType');
        if (itemType == 'text')
            sFormat += cell.getElementsByTagName('input')[0].value;
        else if (itemType != 'empty')
            sFormat += '{{' + itemType + '}}';
    }
    document.getElementById(wsnum_prefix + 'tbFormat').value = sFormat;
}

// Sets a format cell's item type and its content as the server renders them.
function wsc_setitem(cell, itemType)
{
    cell.setAttribute('itemType', itemType);
    if (itemType == 'text')
        cell.innerHTML = "<INPUT type='text' style='width:40px! important' value=''/>";
    else if (itemType == 'empty')
        cell.innerHTML = '<I>Not Set</I>';
    else
        cell.innerHTML = "<span style='background-color: #ffff66'>" + itemType + '</span>';
}

// Shows the menu of the format cell beside the menu button's cell.
function wsc_showmenu(link)
{
    var cell = link.parentNode.parentNode.previousElementSibling;
    var menu = document.getElementById('wsc_menu');
    if (menu != null) menu.parentNode.removeChild(menu);
    menu = document.createElement('div');
    menu.id = 'wsc_menu';
    menu.className = 'ms-MenuUI';
    menu.style.cssText = 'position:absolute;background-color:white;border:1px solid gray;padding:2px;cursor:pointer';
    var items = [['Counter', 'COUNTER'], ['Day', 'DAY'], ['Month', 'MONTH'], ['Year', 'YEAR'], ['Text', 'text'], ['Not Set', 'empty']];
    for (var i = 0; i < items.length; i++)
    {
        var item = document.createElement('div');
        item.innerHTML = items[i][0];
        item.setAttribute('itemType', items[i][1]);
        item.onclick = function ()
        {
            wsc_setitem(cell, this.getAttribute('itemType'));
            menu.parentNode.removeChild(menu);
        };
        menu.appendChild(item);
    }
    var rect = link.getBoundingClientRect();
    menu.style.left = (rect.left + window.pageXOffset) + 'px';
    menu.style.top = (rect.bottom + window.pageYOffset) + 'px';
    document.body.appendChild(menu);
}

// Opens the URL typed in the URL box in a new window.
function TestNumURL()
{
    window.open(document.getElementById(wsnum_prefix + 'fldURL').value);
}
