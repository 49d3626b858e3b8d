// CaldaVel Secure Ad Hoc Transfer: the send page's client. It checks the addresses, then sends through SATProxy.svc.
var SAT = {
    // Calls an operation of SATProxy.svc; the parameters go in the JSON body and in the query string
    // (Mono's WCF reads an operation with several parameters from the query string).
    call: function (operation, parameters) {
        var query = $.param(parameters || {});
        return $.ajax({
            url: GetApplicationPath().replace(/\/$/, '') + '/SATProxy.svc/' + operation + (query ? '?' + query : ''),
            type: 'POST',
            contentType: 'application/json',
            data: JSON.stringify(parameters || {}),
            dataType: 'json'
        });
    },

    addresses: function (list) {
        return $.grep(list.split(/[,;]/), function (address) { return $.trim(address) !== ''; });
    },

    // The rules of EFTAdhoc.isValidDestinationDomain, with the filter fields that the page holds.
    isValidDestinationDomain: function (address) {
        var whiteList = $.trim($('#WhiteListDestinationDomain').val()), blackList = $.trim($('#BlackListDestinationDomain').val());
        var domain = '.' + $.trim(address.substring(address.lastIndexOf('@') + 1)).toLowerCase();
        var listed = function (list) { // the address's domain is a listed domain or one of its subdomains
            return $.grep(list.split(/[,;]/), function (entry) {
                entry = $.trim(entry).replace(/^@/, '');
                return entry !== '' && domain.slice(-entry.length - 1) === '.' + entry;
            }).length > 0;
        };
        if ((whiteList === '*' || whiteList === '') && blackList === '') return true;
        if (whiteList === '*' || whiteList === '') return !listed(blackList);
        if (blackList === '*') return listed(whiteList);
        return !listed(blackList) && listed(whiteList);
    },

    // The smart e-mail boxes: GetDisplayEmail answers [id, addresses, display names]; the box shows the names,
    // and the addresses are what the box's text stands for.
    resolve: function (id) {
        var text = $.trim($('#' + id).val());
        if (text === '') return $.Deferred().resolve('');
        return SAT.call('GetDisplayEmail', { id: id, email: text }).then(function (answer) {
            $('#' + answer[0]).val(answer[2]);
            return answer[1];
        });
    },

    status: function (text) {
        $('#StatusText').text(text);
    },

    send: function () {
        var form = {
            From: $.trim($('#FromTextBox').val()), To: $.trim($('#ToTextBox').val()), Subject: $('#SubjectTextBox').val(), Body: $('#BodyTextBox').val(),
            AllowUploads: $('#AllowUploadsCheckBox').is(':checked'), SendMeCopy: $('#SendMeCopyCheckBox').is(':checked'),
            Files: $.map($('#FilesInput')[0].files || [], function (file) { return file.name; }).join('|')
        };
        if (form.To === '') return SAT.status('Please enter the recipient in To.');
        var user, password;
        var failed = function (xhr) { SAT.status('The files could not be sent: ' + (xhr.responseText || xhr.statusText)); };
        SAT.status('Sending...');
        $.when(SAT.resolve('ToTextBox'), SAT.resolve('CcTextBox'), SAT.resolve('BccTextBox')).then(function (to, cc, bcc) {
            form.To = to; form.Cc = cc; form.Bcc = bcc;
            if ($('#EnableEmailFiltering').val() === 'true') {
                var refused = $.grep(SAT.addresses(form.To + ';' + form.Cc + ';' + form.Bcc), function (address) { return !SAT.isValidDestinationDomain(address); });
                if (refused.length > 0) {
                    SAT.status('Files may not be sent to ' + refused.join(', ') + '.');
                    return $.Deferred(); // never settles: the send stops here
                }
            }
            return SAT.call('isValidEmailAddress', { email: [form.From, form.To, form.Cc, form.Bcc].join(';') });
        }).then(function (valid) {
            if (!valid) return $.Deferred().reject({ responseText: 'an address in From, To, Cc or Bcc is not valid.' });
            return SAT.call('GenerateUsername');
        }).then(function (name) {
            user = name;
            return SAT.call('GeneratePassword', { username: user });
        }).then(function (generated) {
            password = generated;
            return SAT.call('CreateAccount', { TemporaryUserName: user, TemporaryPassword: password });
        }).then(function () {
            return SAT.call('PrepareAccountforTempUpload', { TemporaryUserName: user });
        }).then(function () {
            return SAT.call('FinishAccount', {
                TemporaryUserName: user, TemporaryPassword: password, FullName: form.To, Description: form.Subject, Phone: '', Fax: '',
                Email: form.To, Custom1: '', Custom2: '', Custom3: '', Comments: form.Body, AllowUploads: form.AllowUploads, From: form.From,
                To: form.To, Cc: form.Cc, Bcc: form.Bcc, Subject: form.Subject, Body: form.Body, arTemporaryUploadedFiles: form.Files
            });
        }).then(function () {
            return SAT.call('SendEmailNotifications', {
                TemporaryUserName: user, TemporaryPassword: password, To: form.To, From: form.From, Cc: form.Cc, Bcc: form.Bcc, Subject: form.Subject,
                Body: form.Body, AllowUploads: form.AllowUploads, SendMeCopy: form.SendMeCopy, arTemporaryUploadedFiles: form.Files
            });
        }).then(function () {
            document.cookie = 'currentUser=' + encodeURIComponent(form.From) + '; path=/';
            SAT.status('Sent: ' + form.To + ' has been e-mailed how to pick up the files.');
        }, failed);
    }
};

$(function () {
    $('#ToTextBox, #CcTextBox, #BccTextBox').on('blur', function () { SAT.resolve(this.id); });
});
