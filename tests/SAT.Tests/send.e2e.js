// Sends from sendmail.aspx in headless Chromium: node send.e2e.js URL TO, with a colleague's name in Cc. Exits 0 when the page reports the send.
const { chromium } = require('playwright-core');
const fs = require('fs'), os = require('os'), path = require('path');

(async () => {
    const [url, to] = process.argv.slice(2);
    const browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync']
    });
    try {
        const page = await browser.newPage();
        await page.goto(url);
        const file = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'sat-')), 'notes.txt');
        fs.writeFileSync(file, 'notes');
        await page.click('#SendButton');
        if ((await page.textContent('#StatusText')) !== 'Please enter the recipient in To.') throw new Error('an empty To was not refused');
        await page.fill('#FromTextBox', 'bob@example.com');
        await page.fill('#ToTextBox', to);
        await page.fill('#CcTextBox', 'Mary Jones');
        await page.press('#CcTextBox', 'Tab');
        await page.waitForFunction(() => document.getElementById('CcTextBox').value === '(Mary Jones)', null, { timeout: 30000 });
        await page.fill('#SubjectTextBox', 'From the page');
        await page.setInputFiles('#FilesInput', file);
        await page.click('#SendButton');
        await page.waitForFunction(() => !/^Sending/.test(document.getElementById('StatusText').textContent), null, { timeout: 60000 });
        const status = await page.textContent('#StatusText');
        if (!status.startsWith('Sent')) throw new Error(status);
    } finally {
        await browser.close();
    }
})().catch(error => { console.error(error.message); process.exit(1); });
